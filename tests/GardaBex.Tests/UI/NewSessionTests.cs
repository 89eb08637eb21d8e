using GardaBex.Git;
using GardaBex.Persistence.Models;
using GardaBex.Tests.Git;
using GardaBex.UI.Board;

namespace GardaBex.Tests.UI;

/// <summary>
/// The New Session dialog's view model as the board builds it (coordinator over the real git
/// service, the board's add-worktree step, the recents store), over a repo on main with a branch
/// "feature" and a linked worktree "wt" on branch "other".
/// </summary>
public sealed class NewSessionTests
{
    [Theory]
    [InlineData(Placement.WorkHere, "main", false, null, "repo")]
    [InlineData(Placement.OpenExistingSameBranch, "other", false, "wt", "wt")]
    [InlineData(Placement.SwitchBranchInExisting, "feature", true, "wt", "wt")]
    [InlineData(Placement.CreateNew, "feature", true, "repo/.worktrees/feature", "feature")]
    public async Task Each_placement_completes_with_its_worktree_and_default_name(
        Placement placement, string branch, bool userPicksPlacement, string? worktree, string name)
    {
        using var repo = new GitTestRepo();
        repo.Git("branch", "feature");
        repo.Git("worktree", "add", "-q", "-b", "other", Path.Combine(repo.Root, "wt"));
        await using var board = await TestBoard.CreateAsync(repo.Service);
        var dialog = board.Board.CreateNewSessionViewModel(_ => Task.FromResult<string?>(null));

        await dialog.OnWorkingDirectoryTypedAsync(repo.Dir);
        if (branch != "main")
        {
            // Typed into the branch box, then the one suggestion is picked.
            dialog.BranchQuery = branch;
            dialog.RefreshBranchSuggestions();
            dialog.SelectedBranch = Assert.Single(dialog.FilteredBranches).Branch;
        }
        if (userPicksPlacement) dialog.SelectedPlacement = placement;
        Assert.Equal(placement, dialog.SelectedPlacement);
        await dialog.CreateCommand.ExecuteAsync(null);
        var result = await dialog.ResultTask;

        Assert.Equal(
            (placement, branch, repo.Dir, worktree is null ? null : Path.Combine(repo.Root, worktree), name),
            (result!.Placement, result.Branch, result.WorkingDirectory, result.WorktreePath, result.Name));
        // CreateNew: the board's step made the worktree with git before the dialog completed.
        Assert.True(File.Exists(Path.Combine(result.WorktreePath ?? repo.Dir, "a.txt")));
        Assert.Equal(repo.Dir, (await board.Recents.LoadAsync()).EntriesOrEmpty[0].Path);
    }

    [Theory]
    [InlineData("   ", "Working directory is required")]
    [InlineData("gone", "")]
    public async Task Blank_or_missing_folder_offers_no_branch_or_placement(string folder, string folderMessage)
    {
        await using var board = await TestBoard.CreateAsync(new GitService(new GitProcessRunner(new Settings(), TestBoard.Log), TestBoard.Log));
        var dialog = board.Board.CreateNewSessionViewModel(_ => Task.FromResult<string?>(null));

        await dialog.OnWorkingDirectoryTypedAsync(string.IsNullOrWhiteSpace(folder) ? folder : Path.Combine(board.Root, folder));

        Assert.Equal((folderMessage, "Not a git repo", false, false),
            (dialog.WorkingDirectoryValidationMessage, dialog.BranchPickerDisabledReason, dialog.ShowPlacementOptions, dialog.IsBranchPickerEnabled));
    }
}
