namespace GardaBex.Core.ChangeView;

/// <summary>
/// Formats a comment basket into the single plain text block sent to a PTY
/// under the bracketed-paste boundary. Entries are emitted in the order given.
/// </summary>
public static class CommentFlushFormatter
{
    /// <summary>Formats a multi-line paste block from pinned comments.</summary>
    public static string Format(string intro, IReadOnlyList<CommentBasketEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var sb = new System.Text.StringBuilder();
        // A null, empty or whitespace intro falls back to the default sentence; a given intro is
        // trimmed.
        sb.Append(string.IsNullOrWhiteSpace(intro)
            ? "Please address these review comments:"
            : intro.Trim());
        foreach (var entry in entries)
        {
            // Lines are joined with bare LF; no trailing newline follows the last entry.
            sb.Append('\n');
            // Example: "src\a.cs", line 12, prefix on gives "- @src/a.cs:12 — note".
            sb.Append(entry.IncludeAtPrefix ? "- @" : "- ")
              .Append(NormalizePath(entry.FilePath))
              .Append(':').Append(entry.Line);
            // The line number is then an old-side number.
            if (entry.OnDeletedLine) sb.Append(" (removed line)");
            sb.Append(" — ").Append(entry.Comment);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Forward-slashes the path separators; everything else is preserved.
    /// </summary>
    private static string NormalizePath(string path) => path.Replace('\\', '/');
}
