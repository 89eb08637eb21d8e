using System.Collections.Immutable;

namespace GardaBex.Skins;

/// <summary>
/// One animation state: a clip sequence plus how to cycle through it (§6.1).
/// </summary>
public sealed record AnimationState(
    ImmutableArray<AnimationClip> Animations,
    CycleMode Cycle,
    int? Interval,
    bool Random);
