using System.Globalization;

namespace GardaBex.UI.Board;

/// <summary>
/// Pure UI-side formatter that turns a resolved <see cref="DateTimeOffset"/> reset moment into
/// the human-readable string shown in the Board Quota Band's tooltip ("Resets in 5m" / "Resets on
/// 12.01.2026, 18:30").
/// </summary>
internal static class QuotaResetFormatter
{
    /// <summary>
    /// Formats <paramref name="resetAt"/> relative to <see cref="DateTimeOffset.UtcNow"/>:
    /// past → "Resets on &lt;de-DE local&gt;", &lt;1m → "Resets in &lt;1m", 1–59m → "Resets in
    /// {N}m", 1–23h → "Resets in {N}h" (or "{N}h {M}m" if non-zero remainder), ≥1d → "Resets in
    /// {N}d" / "{N}d {M}h". Null → "Resets: unknown".
    /// </summary>
    public static string FormatResetRelative(DateTimeOffset? resetAt)
        => FormatResetRelative(resetAt, DateTimeOffset.UtcNow);

    /// <summary>
    /// The overload takes an explicit now, so results are deterministic for a fixed clock.
    /// </summary>
    public static string FormatResetRelative(DateTimeOffset? resetAt, DateTimeOffset now)
    {
        if (resetAt is null) return "Resets: unknown";

        var delta = resetAt.Value - now;
        // A reset already in the past shows an absolute local timestamp. The de-DE culture fixes
        // the format, for example "12.01.2026, 18:30".
        if (delta < TimeSpan.Zero)
        {
            var local = resetAt.Value.ToLocalTime();
            return string.Format(CultureInfo.GetCultureInfo("de-DE"), "Resets on {0:dd.MM.yyyy, HH:mm}", local);
        }

        if (delta < TimeSpan.FromMinutes(1)) return "Resets in <1m";

        if (delta < TimeSpan.FromHours(1))
        {
            // Minutes are truncated, so 59m59s shows "59m".
            int minutes = (int)delta.TotalMinutes;
            return $"Resets in {minutes}m";
        }

        if (delta < TimeSpan.FromDays(1))
        {
            int hours = (int)delta.TotalHours;
            // delta.Minutes is the remainder after whole hours. 2h05m gives "2h 5m", and exactly
            // 3h gives "3h".
            int minutes = delta.Minutes;
            return minutes == 0 ? $"Resets in {hours}h" : $"Resets in {hours}h {minutes}m";
        }

        int days = (int)delta.TotalDays;
        // delta.Hours is the remainder after whole days, so 1d 23h 59m shows "1d 23h" and minutes
        // are dropped.
        int hoursRem = delta.Hours;
        return hoursRem == 0 ? $"Resets in {days}d" : $"Resets in {days}d {hoursRem}h";
    }
}
