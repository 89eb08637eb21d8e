/*
 * Runs the Switch Branch dialog over a temp repo with local branches and one branch held by a
 * linked worktree, checking listing, filtering and which selections can be committed. A second
 * theory calls the board's dirty-tree step and checks when it asks the user about changes and what
 * strategy comes back.
 */
using GardaBex.Core;
using GardaBex.Tests.Git;
using GardaBex.UI.Board;

namespace GardaBex.Tests.UI;

/// <summary>The Switch Branch dialog's view model over a temp repo, then the board's dirty-tree step.</summary>
public sealed class SwitchBranchTests
{
    [Fact]
    public async Task Dialog_lists_branches_filters_them_and_only_a_free_branch_can_be_picked()
    {
        using var repo = new GitTestRepo();
        repo.Git("branch", "feature/a");
        repo.Git("branch", "fix");
        // Adding the worktree checks out feature/busy there, which should make it unavailable to
        // pick here.
        repo.Git("worktree", "add", "-q", "-b", "feature/busy", Path.Combine(repo.Root, "wt"));
        // The composition root hands the board no toast service, and the board hands it on.
        var dialog = new SwitchBranchDialogViewModel(repo.Service, repo.Dir, "main", null!, TestBoard.Log, new InlineDispatcher());

        // Before any query, all four local branches are listed, including the current main and the
        // busy one.
        await dialog.LoadAsync();
        Assert.Equal(["feature/a", "feature/busy", "fix", "main"], dialog.FilteredBranches.Select(r => r.Branch.Name).Order());

        // The upper-case query still matches the two feature/ branches, so filtering ignores case.
        // The busy one is listed but not selectable, and its badge names the worktree.
        dialog.BranchQuery = "FEATURE";
        Assert.Equal([("feature/a", true, ""), ("feature/busy", false, "in use · wt")],
            dialog.FilteredBranches.Select(r => (r.Branch.Name, r.IsSelectable, r.InUseBadge)).Order());
        dialog.SelectedBranch = dialog.FilteredBranches.Single(r => r.Branch.Name == "feature/busy");
        // Committing a branch in use is refused, and only the free branch sets SelectedBranchName.
        Assert.False(dialog.TryCommitSelection());
        dialog.SelectedBranch = dialog.FilteredBranches.Single(r => r.Branch.Name == "feature/a");
        Assert.True(dialog.TryCommitSelection());
        Assert.Equal("feature/a", dialog.SelectedBranchName);
    }

    /// <summary>
    /// A clean tree returns Plain without asking, even though Stash is offered, so asked stays
    /// null. A tracked change lists " M a.txt" and returns the user's answer, and a null answer
    /// comes back as null.
    /// </summary>
    [Theory]
    [InlineData(false, DirtyStrategy.Stash, DirtyStrategy.Plain, null)]
    [InlineData(true, DirtyStrategy.BringWithMe, DirtyStrategy.BringWithMe, " M a.txt")]
    [InlineData(true, null, null, " M a.txt")]
    public async Task Switch_asks_what_to_do_with_tracked_changes_only_when_there_are_some(
        bool dirty, DirtyStrategy? answer, DirtyStrategy? expected, string? shown)
    {
        using var repo = new GitTestRepo();
        // Written in every case to show that an untracked file alone does not count as dirty.
        repo.Write("notes.txt", "untracked files never count\n");
        if (dirty) repo.Write("a.txt", "changed\n");
        await using var board = await TestBoard.CreateAsync(repo.Service);

        string? asked = null;
        var strategy = await board.Board.ResolveDirtyStrategyAsync(repo.Dir, files =>
        {
            // Records what the prompt would show, the status code and path joined with a space, so
            // each case can check whether the user was asked at all.
            asked = string.Join(", ", files.Select(f => f.StatusCode + " " + f.Path));
            return Task.FromResult(answer);
        });

        Assert.Equal((expected, shown), (strategy, asked));
    }
}
