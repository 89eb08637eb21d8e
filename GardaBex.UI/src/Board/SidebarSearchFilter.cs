/*
 * Decides whether a session card matches the sidebar search. A blank query matches every card.
 * Otherwise the trimmed query must appear, ignoring case, in the name or the working directory. A
 * null field never matches.
 */
namespace GardaBex.UI.Board;

/// <summary>
/// Pure name / working-directory substring match. No observability beyond inputs/outputs.
/// </summary>
internal static class SidebarSearchFilter
{
    public static bool Matches(string? query, string? name, string? workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        // A query of " bex " is trimmed to "bex" and matches a name like "GardaBex".
        var needle = query.Trim();
        return ContainsCaseInsensitive(name, needle)
               || ContainsCaseInsensitive(workingDirectory, needle);
    }

    private static bool ContainsCaseInsensitive(string? haystack, string needle)
    {
        if (haystack is null)
        {
            return false;
        }

        return haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }
}
