using System.Collections.Immutable;

namespace GardaBex.Skins;

/// <summary>
/// Skin v2 overlay block: the overlay <c>fields</c> to show and the
/// overlay <c>position</c>.
/// </summary>
public sealed record OverlaySpec(
    ImmutableArray<string> Fields,
    OverlayPosition Position);
