namespace GardaBex.Core.Entitlement;

/// <summary>
/// Snapshot of the gates an entitlement state unlocks.
/// </summary>
/// <param name="MaxActiveSessions">Concurrent-active-session cap. Free = 1; Full = <see cref="int.MaxValue"/>.</param>
/// <param name="UserSkinsLoad">True when the skin loader should honour user-provided skin JSONs.</param>
/// <param name="PersonalizationUnlocked">True when the personalization UI is enabled.</param>
/// <param name="SoundEnabled">True when sounds are allowed.</param>
/// <param name="TurnEndTaskbarFlash">True when the taskbar may flash at the end of a turn.</param>
public sealed record Capabilities(
    int MaxActiveSessions,
    bool UserSkinsLoad,
    bool PersonalizationUnlocked,
    bool SoundEnabled,
    bool TurnEndTaskbarFlash)
{
    /// <summary>Paid-tier capability set.</summary>
    public static readonly Capabilities Full = new(
        MaxActiveSessions: int.MaxValue,
        UserSkinsLoad: true,
        PersonalizationUnlocked: true,
        SoundEnabled: true,
        TurnEndTaskbarFlash: true);

    /// <summary>Free-tier capability set.</summary>
    public static readonly Capabilities Free = new(
        MaxActiveSessions: 1,
        UserSkinsLoad: false,
        PersonalizationUnlocked: true,
        SoundEnabled: true,
        TurnEndTaskbarFlash: true);
}
