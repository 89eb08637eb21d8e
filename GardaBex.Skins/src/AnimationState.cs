using System.Collections.Immutable;

namespace GardaBex.Skins;

/// <summary>
/// One animation state: a clip sequence plus how to cycle through it.
/// </summary>
public sealed record AnimationState(
    ImmutableArray<AnimationClip> Animations,
    CycleMode Cycle,
    int? Interval,
    bool Random);
