using System.Collections.Immutable;

using GardaBex.Core.Notifications;

namespace GardaBex.Skins;

/// <summary>
/// One validated sound asset declaration from the manifest's optional
/// <c>sounds</c> map — still relative at parse time,
/// resolved to a full path by <see cref="SkinCatalog"/>/<see cref="LoadedSkinSound"/>.
/// </summary>
public sealed record SkinManifestSound(string File, string Label);
