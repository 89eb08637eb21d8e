using GardaBex.Core.Worktrees;
using GardaBex.Persistence;
using GardaBex.Tests.Git;
using GardaBex.UI.Board.WorktreeManager;

namespace GardaBex.Tests.UI;

/// <summary>
/// The Worktree Manager's view model joined as its dialog joins it: repo discovery and the JSON
/// manually-added store over the real git service, a repo with a linked worktree "wt" holding an
/// untracked file and hosting one session.
/// </summary>
public sealed class WorktreeManagerTests
{
    [Theory]
    [InlineData(true, true, true, "live force reset")]
    [InlineData(false, true, false, "live reset")]
    [InlineData(true, false, false, "live force reset")]
    public async Task Adding_a_repo_lists_its_worktrees_and_a_busy_dirty_one_goes_only_when_both_warnings_are_accepted(
        bool breakSession, bool force, bool removed, string asked)
    {
        using var repo = new GitTestRepo();
        var wt = Path.Combine(repo.Root, "wt");
        repo.Git("worktree", "add", "-q", "-b", "other", wt);
        File.WriteAllText(Path.Combine(wt, "draft.txt"), "draft\n");
        var store = new JsonManuallyAddedReposStore(Path.Combine(repo.Root, "repos.json"), DefaultFileSystem.Instance, TestBoard.Log);
        var answers = new Answers(wt, breakSession, force);
        var manager = new WorktreeManagerViewModel(
            repo.Service, new RepoDiscoveryService(repo.Service, store, TestBoard.Log), store, answers, new InlineDispatcher(), TestBoard.Log,
            () => [], path => path == wt ? ("work", 1) : (null, 0));

        // The user picks the linked worktree; the repository's main root is what gets added.
        await manager.AddRepoCommand.ExecuteAsync(null);
        var group = Assert.Single(manager.Repos);
        Assert.Equal((repo.Dir, true), (group.RepoRoot, group.IsManuallyAdded));
        Assert.Equal([("main", true, "", ""), ("other", false, "1 dirty", "in use: 'work'")],
            group.Worktrees.Select(r => (r.BranchDisplay, r.IsMain, r.DirtyDisplay, r.HostingDisplay)));

        await group.Worktrees[1].DeleteCommand.ExecuteAsync(null);

        Assert.Equal(asked, answers.Asked);
        Assert.Equal((removed ? 1 : 2, !removed), (Assert.Single(manager.Repos).Worktrees.Count, Directory.Exists(wt)));
    }

    private sealed class Answers(string pick, bool breakSession, bool force) : IWorktreeManagerInteractions
    {
        public string Asked { get; private set; } = "";

        public Task<string?> PickRepoFolderAsync() => Task.FromResult<string?>(pick);

        public Task<bool> ConfirmLiveSessionBreakAsync(string sessionName, int sessionCount, string worktreePath)
        {
            Asked += "live";
            return Task.FromResult(breakSession);
        }

        public Task<bool> ConfirmForceRemovalAsync(string worktreePath)
        {
            Asked += " force";
            return Task.FromResult(force);
        }

        public void ResetConfirmOverlay() => Asked += " reset";
    }
}
