/*
 * Holds a loaded skin's manifest, folder and source, plus a sound per finish-notification kind.
 * The three-argument constructor gives an empty sound map rather than null, and RendersAccentColor
 * reads straight through to the manifest.
 */
using System.Collections.Immutable;
using GardaBex.Core.Notifications;

namespace GardaBex.Skins;

public sealed record LoadedSkinSound(string AbsolutePath, string Label);

public sealed record LoadedSkin(
    SkinManifest Manifest,
    string FolderPath,
    SkinSource Source,
    ImmutableDictionary<FinishNotificationKind, LoadedSkinSound> Sounds)
{
    public LoadedSkin(SkinManifest Manifest, string FolderPath, SkinSource Source)
        : this(Manifest, FolderPath, Source, ImmutableDictionary<FinishNotificationKind, LoadedSkinSound>.Empty)
    {
    }

    public bool RendersAccentColor => Manifest.RendersAccentColor;
}
