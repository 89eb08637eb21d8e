namespace GardaBex.Core;

/// <summary>
/// Encode Claude CLI's <c>.claude/projects/&lt;encoded&gt;/</c> directory names.
/// Every character of the full path that is not an ASCII letter or digit
/// is replaced with a single <c>-</c>.
/// </summary>
internal static class ClaudeProjectPath
{
    public static string EncodeDirectoryName(string absolutePath)
    {
        ArgumentNullException.ThrowIfNull(absolutePath);

        string normalized;
        try
        {
            // Normalizing turns relative paths and ".." segments into one absolute form, so the
            // same folder always encodes to the same name.
            normalized = Path.GetFullPath(absolutePath);
        }
        catch
        {
            // If normalizing throws, the raw input is encoded as it is instead of failing the
            // lookup.
            normalized = absolutePath;
        }

        var sb = new System.Text.StringBuilder(normalized.Length);
        // Mapping is one character to one character and runs are not collapsed. For example,
        // "C:\Work\my_app" becomes "C--Work-my-app". Non-ASCII letters also become '-', so
        // distinct paths can share a name.
        foreach (var ch in normalized)
            sb.Append(char.IsAsciiLetterOrDigit(ch) ? ch : '-');

        return sb.ToString();
    }

    /// <summary>
    /// Yields claudeRoot/projects/&lt;encoded cwd&gt;/&lt;sessionId&gt;.jsonl, with sessionId
    /// appended unchanged.
    /// </summary>
    public static string JsonlPath(string claudeRoot, string cwd, string sessionId)
    {
        ArgumentNullException.ThrowIfNull(claudeRoot);
        ArgumentNullException.ThrowIfNull(cwd);
        ArgumentNullException.ThrowIfNull(sessionId);

        var encoded = EncodeDirectoryName(cwd);
        var projectsDir = Path.Combine(claudeRoot, "projects");
        var projectDir = Path.Combine(projectsDir, encoded);
        var fileName = sessionId + ".jsonl";
        return Path.Combine(projectDir, fileName);
    }
}
