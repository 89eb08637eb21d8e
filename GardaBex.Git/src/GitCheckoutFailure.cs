namespace GardaBex.Git;

/// <summary>
/// Turns the stderr of a failed <c>git checkout</c> into the one-line message the toast shows
/// under "Can't switch to {branch}".
/// </summary>
public static class GitCheckoutFailure
{
    public static String Explain(String branch, String? stdErr)
    {
        var text = stdErr?.Trim() ?? "";
        if (text.Contains("would be overwritten by checkout", StringComparison.OrdinalIgnoreCase))
            return $"Uncommitted changes would be overwritten by switching to '{branch}'. Commit or stash them first.";
        if (text.Contains("did not match any file(s) known to git", StringComparison.OrdinalIgnoreCase)
            || text.Contains("invalid reference", StringComparison.OrdinalIgnoreCase))
            return $"Branch '{branch}' was not found.";
        if (text.Contains("is already checked out at", StringComparison.OrdinalIgnoreCase)
            || text.Contains("is already used by worktree at", StringComparison.OrdinalIgnoreCase))
            return $"Branch '{branch}' is already checked out in another worktree.";
        if (text.Contains("index.lock", StringComparison.OrdinalIgnoreCase))
            return "Another git process is running in this repository. Try again in a moment.";
        return text.Length > 0 ? text : $"git could not switch to '{branch}'.";
    }
}
