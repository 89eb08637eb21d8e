/*
 * Suggests a worktree folder under the main repo's .worktrees directory, named after the branch
 * with characters that are invalid in paths or file names replaced.
 */
namespace GardaBex.UI.Board;

public static class WorktreePathSuggester
{
    public static string Suggest(string mainRepoPath, string branchName)
    {
        var sanitized = SanitizeBranchName(branchName);
        return Path.Combine(mainRepoPath, ".worktrees", sanitized);
    }

    public static string SanitizeBranchName(string branchName)
    {
        if (string.IsNullOrEmpty(branchName)) return branchName;
        var invalid = new HashSet<char>(Path.GetInvalidPathChars().Concat(Path.GetInvalidFileNameChars()));
        // Each invalid character becomes one underscore, so "feature/x" becomes "feature_x"
        // because '/' is an invalid file-name character.
        return new string(branchName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
