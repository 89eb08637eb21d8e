using System.Globalization;
using System.Text.RegularExpressions;

namespace GardaBex.UI.Board;

/// <summary>
/// Allocates the next free quicksession name in the
/// <c>"Quicksession N"</c> sequence. Pure helper with no UI/DB dependencies.
/// </summary>
/// <remarks>
/// <para>
/// <b>Pattern:</b> <c>^Quicksession (\d+)$</c> (case-sensitive, anchored). Other tiles whose name
/// contains <c>"Quicksession N"</c> as a substring (e.g. <c>"Old Quicksession 3 backup"</c>) are
/// excluded by the anchors.
/// </para>
/// </remarks>
internal static class QuicksessionNameAllocator
{
    private static readonly Regex Pattern = new(
        @"^Quicksession (\d+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the next free <c>"Quicksession N"</c> name for the supplied name list,
    /// where <c>N = max(matched) + 1</c> or <c>1</c> when no name matches the pattern.
    /// </summary>
    /// <param name="existingNames">All tile names on the canvas.</param>
    /// <returns><c>"Quicksession 1"</c> on empty input or no match; otherwise the highest matched
    /// suffix <c>+ 1</c>.</returns>
    public static string Next(IEnumerable<string> existingNames)
    {
        ArgumentNullException.ThrowIfNull(existingNames);

        int max = 0;
        bool any = false;
        foreach (var name in existingNames)
        {
            // Null entries in the list are skipped and not rejected.
            if (name is null) continue;
            var match = Pattern.Match(name);
            if (!match.Success) continue;
            // NumberStyles.None rejects signs and whitespace. Digit runs too large for int fail
            // TryParse and are ignored, so "Quicksession 99999999999" does not change the result.
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)) continue;
            any = true;
            if (n > max) max = n;
        }

        // The name is max+1, not the lowest gap, so from "Quicksession 1" and "Quicksession 3" the
        // next name is "Quicksession 4". If the max is int.MaxValue, max+1 overflows unchecked.
        var next = any ? max + 1 : 1;
        return "Quicksession " + next.ToString(CultureInfo.InvariantCulture);
    }
}
