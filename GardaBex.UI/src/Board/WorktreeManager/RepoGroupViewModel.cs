using GardaBex.Core.Worktrees;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace GardaBex.UI.Board.WorktreeManager;

/// <summary>
/// One expander group in the Worktree Manager list — a discovered repo plus its row VMs.
/// </summary>
public sealed partial class RepoGroupViewModel : ObservableObject
{
    private readonly WorktreeManagerViewModel _owner;

    public RepoGroupViewModel(
        DiscoveredRepo repo,
        System.Collections.Generic.IReadOnlyList<WorktreeRowViewModel> worktrees,
        WorktreeManagerViewModel owner)
    {
        RepoRoot = repo.RepoRoot;
        IsManuallyAdded = repo.IsManuallyAdded;
        CanManuallyRemove = repo.CanManuallyRemove;
        _owner = owner;
        Worktrees = new ObservableCollection<WorktreeRowViewModel>(worktrees);
        // Counted once at construction. Later changes to Worktrees or to a row's DirectoryMissing
        // do not update it.
        MissingDirectoryCount = System.Linq.Enumerable.Count(worktrees, w => w.DirectoryMissing);
    }

    public string RepoRoot { get; }

    public string DisplayName => ComputeLastTwoSegments(RepoRoot);

    public ObservableCollection<WorktreeRowViewModel> Worktrees { get; }

    public bool IsManuallyAdded { get; }

    public bool CanManuallyRemove { get; }

    /// <summary>Count of worktrees whose on-disk directory is gone.</summary>
    public int MissingDirectoryCount { get; }

    public bool HasMissingDirectories => MissingDirectoryCount > 0;

    /// <summary>
    /// Button / flyout label, e.g. <c>"3 worktrees without directory"</c>.
    /// </summary>
    public string PruneLabel =>
        MissingDirectoryCount == 1
            ? "1 worktree without directory"
            : $"{MissingDirectoryCount} worktrees without directory";

    [RelayCommand]
    private Task PruneAsync() => _owner.PruneRepoAsync(this);

    [RelayCommand]
    private Task RemoveRepoAsync() => _owner.RemoveManualRepoAsync(this);

    /// <summary>
    /// Last 2 path segments of <paramref name="path"/>; returns the trimmed path when fewer than 3
    /// segments exist (nothing useful to truncate).
    /// </summary>
    private static string ComputeLastTwoSegments(string path)
    {
        // Trailing separators are removed first, so a path ending in a slash does not yield an
        // empty last segment.
        string trimmed = path.TrimEnd('\\', '/');
        string[] segments = trimmed.Split(['\\', '/']);
        // Example: "C:\src\org\repo\" splits into C:, src, org, repo and shows "org\repo".
        // "C:\repo" has two segments and is shown as-is. Path.Combine joins with the platform
        // separator.
        return segments.Length <= 2
            ? trimmed
            : System.IO.Path.Combine(segments[segments.Length - 2], segments[segments.Length - 1]);
    }
}
