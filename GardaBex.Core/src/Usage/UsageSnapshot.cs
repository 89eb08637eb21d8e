namespace GardaBex.Core.Usage;

/// <summary>
/// One Claude Code plan-limit snapshot, as <see cref="IUsageProbeService"/>
/// emits it — immutable, self-contained (carries its own <see cref="LastUpdated"/>
/// rather than implying it from when it was delivered), and cheap to
/// compare by value so a consumer can distinguish a fresh sample from a
/// re-delivered identical one. Percentages are <c>0.0–1.0</c> utilization
/// fractions.
/// <para>
/// This type carries only the primitive fields below — no token,
/// authorization, or cookie data of any kind.
/// </para>
/// </summary>
/// <param name="SessionPercent">Current-session utilization, <c>0.0–1.0</c>.</param>
/// <param name="WeekPercent">Current-week utilization, <c>0.0–1.0</c>.</param>
/// <param name="SessionResetAt">Reset timestamp for the current-session window, when known (the overlay's <c>Resets …</c> text); <c>null</c> absent any seen value.</param>
/// <param name="WeekResetAt">Reset timestamp for the current-week window, when known.</param>
/// <param name="IsStale">True when the last successful read is considered outdated. Consumers dim/annotate "— may be outdated" rather than treating the numbers as live.</param>
/// <param name="LastUpdated">When this snapshot's percentages were parsed.</param>
public sealed record UsageSnapshot(
    double SessionPercent,
    double WeekPercent,
    DateTimeOffset? SessionResetAt,
    DateTimeOffset? WeekResetAt,
    bool IsStale,
    DateTimeOffset LastUpdated)
{
    /// <summary>
    /// An empty placeholder (<c>0%</c>, no reset info, stale) — the shape
    /// consumers can fall back to when
    /// <see cref="IUsageProbeService.CurrentSnapshot"/> is <c>null</c>.
    /// </summary>
    public static readonly UsageSnapshot Empty = new(
        SessionPercent: 0,
        WeekPercent: 0,
        SessionResetAt: null,
        WeekResetAt: null,
        IsStale: true,
        LastUpdated: DateTimeOffset.MinValue);
}
