using GardaBex.Git;

namespace GardaBex.Tests.Git;

public sealed class HeadWatcherTests
{
    [Fact]
    public async Task Raises_HeadChanged_after_a_checkout_in_a_linked_worktree()
    {
        using var repo = new GitTestRepo();
        repo.Git("branch", "other");
        var worktree = Path.Combine(repo.Root, "wt");
        Assert.Equal(0, (await repo.Service.AddWorktreeAsync(repo.Dir, worktree, "feat", createBranch: true)).ExitCode);

        // Joined as the session manager does: the per-worktree git dir's HEAD.
        var gitDir = await repo.Service.GetGitDirAsync(worktree);
        using var watcher = HeadWatcher.FromHeadPath(worktree, Path.Combine(gitDir!, "HEAD"), GitTestRepo.Log);
        var raised = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        watcher.HeadChanged += (_, _) => raised.TrySetResult();

        Assert.Equal(0, (await repo.Service.CheckoutBranchAsync(worktree, "other")).ExitCode);

        await raised.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
