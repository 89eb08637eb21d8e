using System.Globalization;
using System.Text.RegularExpressions;

namespace GardaBex.Core.Usage;

/// <summary>
/// Pure parser for the Claude Code <c>/usage</c> overlay's rendered screen
/// rows. Owns no view state and performs no IO: callers feed the rendered
/// rows directly. The rows are joined into one string and the most recent
/// occurrences of the two statement headers
/// (<c>Current session … N% used … Resets …</c> and
/// <c>Current week (all models) … N% used … Resets …</c>) are located; each
/// statement is parsed from a bounded chunk starting at its own header.
/// </summary>
public static class UsageOverlayParser
{
    /// <summary>First statement: the current-session utilization.</summary>
    private const string SessionHeader = "Current session";

    /// <summary>Second statement: the current-week utilization across all models.</summary>
    private const string WeekAllHeader = "Current week (all models)";

    /// <summary>
    /// Takes the first integer before "% used"; a chunk without it yields null and fails the whole
    /// parse.
    /// </summary>
    private static readonly Regex s_percentRegex = new(
        @"(\d+)%\s+used", RegexOptions.Compiled);

    /// <summary>
    /// Lazy time group stops at the first " (" so "Resets 9pm (Europe/London)" gives time "9pm" and
    /// tz "Europe/London".
    /// </summary>
    private static readonly Regex s_resetsRegex = new(
        @"resets\s+(?<time>.+?)\s+\((?<tz>[^)]+)\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Parses <paramref name="bufferLines"/> (one string per rendered row, in
    /// buffer order) into a <see cref="UsageSnapshot"/>, or <c>null</c> when the
    /// overlay's two statement lines aren't both present / parseable.
    /// <paramref name="now"/> anchors reset strings that lack a date or year;
    /// the reset's timezone is taken from the parenthesised name (UTC when
    /// unknown). The snapshot's <see cref="UsageSnapshot.LastUpdated"/> is
    /// <paramref name="now"/>.
    /// </summary>
    /// <param name="bufferLines">Rendered rows in buffer order.</param>
    /// <param name="now">The injected clock's current instant.</param>
    public static UsageSnapshot? Parse(IReadOnlyList<string> bufferLines, DateTimeOffset now)
    {
        if (bufferLines.Count == 0) return null;
        // Rows are joined with spaces so a statement wrapped across rows still matches the
        // single-line regexes.
        var joined = string.Join(" ", bufferLines);

        // Use the LAST occurrence so the panel (always the most recently drawn) is the anchor,
        // not any stale before-command or other earlier text with the same heading.
        int sessionStart = joined.LastIndexOf(SessionHeader, StringComparison.Ordinal);
        int weekStart = joined.LastIndexOf(WeekAllHeader, StringComparison.Ordinal);
        // Both headers are required; a half-drawn overlay yields null rather than a snapshot with
        // one side missing.
        if (sessionStart < 0 || weekStart < 0) return null;

        // Bound each chunk to just its own statement: stop the session chunk at the
        // week header when that follows it, and cap every chunk at 300 chars, so the
        // session chunk can't pick up the week statement's numbers.
        int sessionEnd = weekStart > sessionStart
            ? Math.Min(weekStart, sessionStart + 300)
            : Math.Min(sessionStart + 300, joined.Length);
        // Example: week header at 900 in a 1000-char string gives weekEnd = min(1200, 1000) =
        // 1000.
        int weekEnd = Math.Min(weekStart + 300, joined.Length);

        var sessionChunk = joined[sessionStart..sessionEnd];
        var weekChunk = joined[weekStart..weekEnd];

        var sessionPercent = ParsePercentInChunk(sessionChunk);
        var sessionResetAt = ParseResetAtInChunk(sessionChunk, now);
        // Any unparseable part returns null, so callers never get a snapshot with a defaulted
        // value.
        if (sessionPercent is null || sessionResetAt is null) return null;

        var weekPercent = ParsePercentInChunk(weekChunk);
        var weekResetAt = ParseResetAtInChunk(weekChunk, now);
        if (weekPercent is null || weekResetAt is null) return null;

        return new UsageSnapshot(sessionPercent.Value, weekPercent.Value,
            sessionResetAt, weekResetAt, IsStale: false, LastUpdated: now);
    }

    // Returns the first "N% used" in the chunk as a 0.0–1.0 fraction.
    private static double? ParsePercentInChunk(string chunk)
    {
        var m = s_percentRegex.Match(chunk);
        // Example: "42% used" gives 0.42; digits that overflow int fail TryParse and return null.
        return m.Success && int.TryParse(m.Groups[1].Value, out var p) ? p / 100d : null;
    }

    private static DateTimeOffset? ParseResetAtInChunk(string chunk, DateTimeOffset now)
    {
        var m = s_resetsRegex.Match(chunk);
        if (!m.Success) return null;

        var timeStr = m.Groups["time"].Value.Trim();
        var tzStr = m.Groups["tz"].Value.Trim();
        TimeZoneInfo tz;
        // An unrecognised timezone name throws from FindSystemTimeZoneById; the fallback
        // interprets the reset time as UTC.
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(tzStr); }
        catch { tz = TimeZoneInfo.Utc; }

        // Time-only reset forms: "9pm", "9:00pm".
        var timeOnly = TryParseTimeOnly(timeStr, tz, now);
        // Time-only formats are tried first; a date-and-time string cannot match them, so the
        // order does not misread dates.
        if (timeOnly is not null) return timeOnly;

        // Date+time form: "Apr 30, 8pm", "May 30, 8:00am".
        var dateTimeResult = TryParseDateAndTime(timeStr, tz, now);
        if (dateTimeResult is not null) return dateTimeResult;

        return null;
    }

    /// <summary>
    /// Parses a time-only string (e.g. <c>"9pm"</c>, <c>"9:00pm"</c>) in the
    /// given timezone anchored to <paramref name="now"/>.
    /// </summary>
    private static DateTimeOffset? TryParseTimeOnly(string timeStr, TimeZoneInfo tz, DateTimeOffset now)
    {
        string[] formats = ["h:mmtt", "htt", "h:mm tt", "h tt"];
        foreach (var fmt in formats)
        {
            if (DateTime.TryParseExact(timeStr, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var localTime))
            {
                // The date is taken from now as seen in the reset's timezone, since the local day
                // there may differ from the UTC day.
                var nowInTz = TimeZoneInfo.ConvertTime(now, tz);
                var today = new DateTime(nowInTz.Year, nowInTz.Month, nowInTz.Day,
                    localTime.Hour, localTime.Minute, 0, DateTimeKind.Unspecified);
                var offset = tz.GetUtcOffset(today);
                var result = new DateTimeOffset(today, offset);

                // If the reset time has already passed today, it refers to tomorrow
                if (result < now)
                {
                    // Example: now 10pm, reset "9pm" is an hour behind, so it moves to 9pm the
                    // next day.
                    result = result.AddDays(1);
                }

                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Parses a date+time string (e.g. <c>"Apr 30, 8pm"</c>, <c>"May 30,
    /// 8:00am"</c>) in the given timezone.
    /// The current year is assumed; if the resulting date falls more than 7
    /// days in the past the next year is used instead (December → January
    /// rollover).
    /// </summary>
    private static DateTimeOffset? TryParseDateAndTime(string timeStr, TimeZoneInfo tz, DateTimeOffset now)
    {
        string[] formats = ["MMM d, htt", "MMM d, h:mmtt", "MMM d, h tt", "MMM d, h:mm tt"];
        foreach (var fmt in formats)
        {
            if (DateTime.TryParseExact(timeStr, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                // Example: now Jan 3, reset "Dec 30, 8pm" is over 7 days back in the current year,
                // so next year's Dec 30 is used.
                var year = now.Year;
                var candidate = new DateTime(year, parsed.Month, parsed.Day,
                    parsed.Hour, parsed.Minute, 0, DateTimeKind.Unspecified);
                var offset = tz.GetUtcOffset(candidate);
                var result = new DateTimeOffset(candidate, offset);

                // If date is more than 7 days in the past, retry with next year
                if ((now - result).TotalDays > 7)
                {
                    candidate = new DateTime(year + 1, parsed.Month, parsed.Day,
                        parsed.Hour, parsed.Minute, 0, DateTimeKind.Unspecified);
                    offset = tz.GetUtcOffset(candidate);
                    result = new DateTimeOffset(candidate, offset);
                }

                return result;
            }
        }

        return null;
    }
}
