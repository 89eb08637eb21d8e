using GardaBex.Git;

namespace GardaBex.Tests.Git;

public class GitCheckoutFailureTests
{
    [Theory]
    [InlineData("error: Your local changes to the following files would be overwritten by checkout:\n\ta.txt\nAborting\n",
        "Uncommitted changes would be overwritten by switching to 'feat'. Commit or stash them first.")]
    [InlineData("error: pathspec 'feat' did not match any file(s) known to git\n", "Branch 'feat' was not found.")]
    [InlineData("fatal: invalid reference: feat\n", "Branch 'feat' was not found.")]
    [InlineData("fatal: 'feat' is already checked out at '/r/wt'\n", "Branch 'feat' is already checked out in another worktree.")]
    [InlineData("fatal: 'feat' is already used by worktree at '/r/wt'\n", "Branch 'feat' is already checked out in another worktree.")]
    [InlineData("fatal: Unable to create '/r/.git/index.lock': File exists.\n", "Another git process is running in this repository. Try again in a moment.")]
    [InlineData("  fatal: something else\n", "fatal: something else")]
    [InlineData(null, "git could not switch to 'feat'.")]
    public void ExplainsKnownStdErrAndFallsBackToTheTrimmedText(String? stdErr, String expected)
        => Assert.Equal(expected, GitCheckoutFailure.Explain("feat", stdErr));
}
