/*
 * Drives a dialog that lists git repositories and their worktrees, lets the user delete worktrees,
 * prune a repository, add or remove repository folders by hand, and open a diff view for a
 * worktree. RefreshAsync gets session paths from a delegate and passes them to the discovery
 * service. For each repository found, it lists the worktrees, checks their status in parallel, and
 * looks up the hosting session. It then builds row view models sorted within each repository group
 * and replaces Repos on the UI thread. Add, delete, prune and remove each finish by calling
 * RefreshAsync. Because awaits use ConfigureAwait(false), every change to bound state goes through
 * the dispatcher helpers. Each row view model keeps a reference to this owner and passes its
 * commands back to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardaBex.Core;
using GardaBex.Core.Worktrees;
using GardaBex.Git;
using GardaBex.Persistence;
using Serilog;
namespace GardaBex.UI.Board.WorktreeManager
{
/// <summary>
/// The ViewModel behind the Worktree Manager dialog.
/// Discovers multi-worktree repositories (sourced from the repositories
/// backing open sessions and manually-added folders), presents
/// per-worktree status (clean / N changes, branch, hosting session), and
/// exposes user commands.
/// </summary>
public sealed partial class WorktreeManagerViewModel : ObservableObject
{
    private readonly IGitService _git;
    private readonly RepoDiscoveryService _discovery;
    private readonly IManuallyAddedReposStore _manualStore;
    private readonly IWorktreeManagerInteractions _interactions;
    private readonly IDispatcher _dispatcher;
    private readonly IToastService? _toast;
    private readonly ILogger _logger;

    // Producers captured at refresh time and consumed by the discovery
    // service.
    private readonly Func<IReadOnlyList<string>> _sessionPathsProvider;
    /// <summary>
    /// Maps a worktree path to a hosting session name and session count. Every call is wrapped in a
    /// try/catch, and a throw is logged and treated as no host.
    /// </summary>
    private readonly Func<string, (string? Name, int Count)> _hostingLookup;

    /// <summary>
    /// Set to 1 while a refresh runs and back to 0 when it ends, using Interlocked. A refresh
    /// requested in the meantime returns at once without waiting. Callers that await RefreshAsync
    /// can therefore finish before the list reflects their change.
    /// </summary>
    private int _refreshing;

    public WorktreeManagerViewModel(
        IGitService git,
        RepoDiscoveryService discovery,
        IManuallyAddedReposStore manualStore,
        IWorktreeManagerInteractions interactions,
        IDispatcher dispatcher,
        ILogger logger,
        Func<IReadOnlyList<string>> sessionPathsProvider,
        Func<string, (string? Name, int Count)> hostingLookup,
        IToastService? toast = null)
    {
        _git = git ?? throw new ArgumentNullException(nameof(git));
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        _manualStore = manualStore ?? throw new ArgumentNullException(nameof(manualStore));
        _interactions = interactions ?? throw new ArgumentNullException(nameof(interactions));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _sessionPathsProvider = sessionPathsProvider ?? throw new ArgumentNullException(nameof(sessionPathsProvider));
        _hostingLookup = hostingLookup ?? throw new ArgumentNullException(nameof(hostingLookup));
        _toast = toast;
    }

    public ObservableCollection<RepoGroupViewModel> Repos { get; } =
        new ObservableCollection<RepoGroupViewModel>();

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoRepos))]
    private bool _hasLoadedOnce;

    /// <summary>Validation message shown beside the manual-add input. Empty string hides it.</summary>
    [ObservableProperty]
    private string _addValidationMessage = string.Empty;

    /// <summary>
    /// True when the dialog is showing a per-worktree diff (drill-in) instead
    /// of the repository list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShowingList))]
    private bool _isShowingDiff;

    [ObservableProperty]
    private string? _diffWorktreePath;

    [ObservableProperty]
    private string _diffTitle = string.Empty;

    // ----- Bindable display helpers -----

    public bool HasNoRepos => HasLoadedOnce && Repos.Count == 0;

    public bool IsShowingList => !IsShowingDiff;

    // ----- Refresh -----

    [RelayCommand]
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // CompareExchange stores 1 only when the flag holds 0, and it returns the value it found.
        // A nonzero result means another refresh is still running.
        if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0)
        {
            return;
        }

        SetBusy(true);
        try
        {
            var sessionPaths = _sessionPathsProvider();

            // After this await the method may be running on a thread-pool thread. Repos is
            // therefore replaced through ApplyReposAsync rather than changed directly.
            var discovered = await _discovery.DiscoverAsync(sessionPaths, ct).ConfigureAwait(false);

            var groups = new List<RepoGroupViewModel>();
            foreach (var repo in discovered)
            {
                IReadOnlyList<WorktreeInfo> worktrees;
                try
                {
                    worktrees = await _git.ListWorktreesAsync(repo.RepoRoot, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "WorktreeManager: ListWorktreesAsync failed for {Repo}; skipping", repo.RepoRoot);
                    // A failure to list one repository drops only that group, so the other
                    // repositories still show.
                    continue;
                }

                if (worktrees.Count == 0)
                {
                    continue;
                }

                var rows = await BuildRowsAsync(worktrees, ct).ConfigureAwait(false);
                groups.Add(new RepoGroupViewModel(repo, rows, this));
            }

            // Groups are built completely off the UI thread and then swapped in with a single
            // dispatched action.
            await ApplyReposAsync(groups).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, exception and cancellation alike, so IsBusy is cleared and a later
            // refresh is allowed to start.
            SetBusy(false);
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    private async Task<IReadOnlyList<WorktreeRowViewModel>> BuildRowsAsync(
        IReadOnlyList<WorktreeInfo> worktrees,
        CancellationToken ct)
    {
        // Fetch statuses in parallel.
        var statusTasks = new Task<(bool AnyDirty, int Count)>[worktrees.Count];
        for (int i = 0; i < worktrees.Count; i++)
        {
            // Prunable worktrees get an already completed (false, 0) task instead of a git call.
            // This keeps one task per worktree, so statuses[i] matches worktrees[i].
            statusTasks[i] = worktrees[i].IsPrunable
                ? Task.FromResult((false, 0)) // skip probing missing worktrees
                : ProbeStatusSafelyAsync(worktrees[i].Path, ct);
        }

        // WhenAll returns results in the same order as the tasks array. A cancellation rethrown by
        // a probe ends the whole refresh here.
        var statuses = await Task.WhenAll(statusTasks).ConfigureAwait(false);

        var rows = new List<WorktreeRowViewModel>(worktrees.Count);
        for (int i = 0; i < worktrees.Count; i++)
        {
            var wt = worktrees[i];
            var (anyDirty, count) = statuses[i];
            string? hostingName = null;
            var hostingCount = 0;
            try
            {
                // Each row's hosting lookup runs one after another on the current thread, after
                // all the status probes have finished.
                var (Name, Count) = _hostingLookup(wt.Path);
                hostingName = Name;
                hostingCount = Count;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "WorktreeManager: hosting lookup threw for {Path}", wt.Path);
            }
            var row = new WorktreeRow(wt.Path, wt.Branch, anyDirty, count, hostingName, hostingCount, wt.IsMain, wt.IsPrunable);
            rows.Add(new WorktreeRowViewModel(row, this));
        }

        // Main worktree first, missing directories last, then alpha on branch.
        rows.Sort((a, b) =>
        {
            // Main worktree first, then directories that still exist before missing ones, then
            // branch text compared OrdinalIgnoreCase. For example, "bugfix" sorts before
            // "Feature", and "(detached)" sorts before both because '(' comes before any letter.
            if (a.IsMain != b.IsMain) return a.IsMain ? -1 : 1;
            if (a.DirectoryMissing != b.DirectoryMissing) return a.DirectoryMissing ? 1 : -1;
            return string.Compare(a.BranchDisplay, b.BranchDisplay, StringComparison.OrdinalIgnoreCase);
        });

        return rows;
    }

    private async Task<(bool AnyDirty, int Count)> ProbeStatusSafelyAsync(
        string path,
        CancellationToken ct)
    {
        try
        {
            return await _git.GetWorktreeStatusAsync(path, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being turned into a clean status, so a cancelled
            // refresh stops rather than showing every worktree as clean.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "WorktreeManager: GetWorktreeStatusAsync failed for {Path}; treating as clean", path);
            // Any other failure shows the worktree as clean with zero changes, and the failure is
            // only logged.
            return (false, 0);
        }
    }

    // ----- Add Repository -----

    [RelayCommand]
    private async Task AddRepoAsync()
    {
        // Clears a message left by an earlier attempt before the picker opens.
        AddValidationMessage = string.Empty;

        var path = await _interactions.PickRepoFolderAsync().ConfigureAwait(false);
        // A null or blank result from the picker ends the command without validating, storing or
        // refreshing anything.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await AddRepoPathAsync(path!).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates <paramref name="pickedPath"/> as a git repository, normalizes
    /// it to the main repo root, persists it in the manual-repos store, and
    /// refreshes the list. This is the decision half of the Add Repository
    /// flow, split out of the interactive <see cref="AddRepoAsync"/> so the
    /// command path is testable without the folder picker. Returns true when
    /// the repository was added; on an invalid folder it surfaces the
    /// validation message and returns false while leaving the manual-repos
    /// store untouched.
    /// </summary>
    internal async Task<bool> AddRepoPathAsync(
        string pickedPath,
        CancellationToken ct = default)
    {
        bool isRepo;
        try
        {
            isRepo = await _git.IsGitRepoAsync(pickedPath, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "WorktreeManager: IsGitRepoAsync threw for {Path}", pickedPath);
            // A throwing check is handled the same way as a folder that is not a repository.
            isRepo = false;
        }

        if (!isRepo)
        {
            await SetOnUiAsync(() =>
            {
                AddValidationMessage = "That folder isn't inside a git repository.";
            }).ConfigureAwait(false);
            return false;
        }

        // The store receives the path returned here, not the folder the user picked.
        var mainRepoPath = await _git.GetMainRepoPathAsync(pickedPath, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(mainRepoPath))
        {
            await SetOnUiAsync(() =>
            {
                AddValidationMessage = "Couldn't resolve that folder's repository root.";
            }).ConfigureAwait(false);
            return false;
        }

        // Reached only after both checks pass, so a failed validation never writes to the store.
        await _manualStore.AddAsync(mainRepoPath!, ct).ConfigureAwait(false);

        await SetOnUiAsync(() =>
        {
            AddValidationMessage = string.Empty;
        }).ConfigureAwait(false);

        // The method returns true even when this refresh exits early because another one is
        // already running.
        await RefreshAsync(ct).ConfigureAwait(false);
        return true;
    }

    // ----- Per-row Delete -----

    public async Task DeleteWorktreeAsync(WorktreeRowViewModel row)
    {
        // The main worktree and worktrees whose directory is missing cannot be deleted, and the
        // command does nothing for them.
        if (!row.CanDelete)
        {
            return;
        }

        try
        {
            // Query the hosting lookup UP FRONT — before we do anything
            // destructive — so the live-session warning comes first.
            var (hostingName, hostingCount) = SafeHostingLookup(row.Path);

            // The live-session warning appears only when there is at least one session and a name
            // to show. Declining it returns before IsDeleting is set.
            if (hostingCount > 0 && hostingName != null)
            {
                if (!await _interactions.ConfirmLiveSessionBreakAsync(hostingName, hostingCount, row.Path).ConfigureAwait(false))
                {
                    return;
                }
            }

            // The row is marked as deleting before any git call. The finally block clears it on
            // every exit path, including when the user declines.
            await SetRowDeletingAsync(row, true).ConfigureAwait(false);

            var mainRepoPath = await _git.GetMainRepoPathAsync(row.Path).ConfigureAwait(false);
            // A non-forced removal is tried first. Any nonzero exit code leads to asking the user
            // to confirm a forced removal.
            var result = await _git.RemoveWorktreeAsync(mainRepoPath, row.Path, force: false).ConfigureAwait(false);

            if (result.ExitCode != 0)
            {
                if (!await _interactions.ConfirmForceRemovalAsync(row.Path).ConfigureAwait(false))
                {
                    return;
                }

                var forced = await _git.RemoveWorktreeAsync(mainRepoPath, row.Path, force: true).ConfigureAwait(false);
                if (forced.ExitCode != 0)
                {
                    // When the forced removal fails, git's stderr is shown and the method returns
                    // without refreshing.
                    _toast?.ShowError("Worktree removal failed", forced.StdErr);
                    return;
                }
            }

            // Git can succeed while the folder stays on disk. In that case a toast is shown, but
            // the list is still refreshed.
            if (!await WorktreeDirectoryCleaner.EnsureGoneAsync(row.Path, _logger).ConfigureAwait(false))
            {
                _toast?.ShowError(
                    "Worktree folder still exists",
                    $"Git removed the worktree, but the folder at \"{row.Path}\" couldn't be deleted because a file is in use. Close other tools and delete it manually.");
            }

            await RefreshAsync().ConfigureAwait(false);
        }
        finally
        {
            // Resets the confirmation overlay on every exit, including declines, failures and
            // exceptions, before the row's deleting flag is cleared.
            _interactions.ResetConfirmOverlay();
            await SetRowDeletingAsync(row, false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Dispatched through the UI helper because callers are usually on a pool thread after
    /// ConfigureAwait(false).
    /// </summary>
    private Task SetRowDeletingAsync(WorktreeRowViewModel row, bool value)
        => RunOnUiAsync(() => row.IsDeleting = value);

    // ----- Repo-level Prune -----

    public async Task PruneRepoAsync(RepoGroupViewModel group)
    {
        var result = await _git.PruneWorktreesAsync(group.RepoRoot).ConfigureAwait(false);
        // A failed prune is reported with stderr, or with a fixed message when stderr is blank.
        // The list is refreshed either way.
        if (result.ExitCode != 0)
        {
            _toast?.ShowError(
                "Prune failed",
                string.IsNullOrWhiteSpace(result.StdErr)
                    ? "git worktree prune returned a non-zero exit."
                    : result.StdErr);
        }

        await RefreshAsync().ConfigureAwait(false);
    }

    // ----- Remove manually-added repo -----

    public async Task RemoveManualRepoAsync(RepoGroupViewModel group)
    {
        // Only groups that allow manual removal are removed from the store.
        if (!group.CanManuallyRemove)
        {
            return;
        }

        await _manualStore.RemoveAsync(group.RepoRoot).ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    // ----- Drill-in / Back -----

    /// <summary>
    /// Swap to the per-worktree diff view for <paramref name="row"/>.
    /// </summary>
    public void DrillInto(WorktreeRowViewModel row)
    {
        if (!row.CanDrillIn)
        {
            return;
        }

        // The path and title are set before IsShowingDiff changes, so anything reacting to the
        // switch already sees the new values.
        DiffWorktreePath = row.Path;
        DiffTitle = $"Changes — {row.BranchDisplay}";
        IsShowingDiff = true;
    }

    /// <summary>
    /// Return to the repository list.
    /// </summary>
    [RelayCommand]
    private void Back()
    {
        // Undoes DrillInto: returns to the list and clears the diff path and title.
        IsShowingDiff = false;
        DiffWorktreePath = null;
        DiffTitle = string.Empty;
    }

    // ----- Helpers -----

    private (string? Name, int Count) SafeHostingLookup(string path)
    {
        try
        {
            return _hostingLookup(path);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "WorktreeManager: hosting lookup threw for {Path}", path);
            return (null, 0);
        }
    }

    private void SetBusy(bool value)
    {
        // On the UI thread the value is set directly. Otherwise the update is queued and not
        // awaited, so IsBusy may change a little after this returns.
        if (_dispatcher.HasThreadAccess)
        {
            IsBusy = value;
            return;
        }

        _ = _dispatcher.TryEnqueue(() => IsBusy = value);
    }

    private Task ApplyReposAsync(IReadOnlyList<RepoGroupViewModel> groups)
        => RunOnUiAsync(() =>
        {
            // A full clear and re-add, which raises one collection-change event per item.
            Repos.Clear();
            foreach (var g in groups)
            {
                Repos.Add(g);
            }

            HasLoadedOnce = true;
            // Needed on every refresh after the first. By then HasLoadedOnce is already true, so
            // setting it raises nothing, yet Repos.Count may have changed.
            OnPropertyChanged(nameof(HasNoRepos));
        });

    private Task SetOnUiAsync(Action action)
        => RunOnUiAsync(action);

    /// <summary>
    /// Runs the action inline when already on the UI thread. Otherwise it queues the action and
    /// returns a task that completes when the action finishes, or faults with the exception it
    /// threw.
    /// </summary>
    private Task RunOnUiAsync(Action action)
    {
        if (_dispatcher.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from continuing inline inside the
        // dispatcher callback.
        var tcs = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _ = _dispatcher.TryEnqueue(() =>
        {
            try
            {
                action();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }
}

/// <summary>
/// Per-worktree state surfaced to the Worktree Manager UI.
/// </summary>
public sealed partial class WorktreeRowViewModel : ObservableObject
{
    /// <summary>
    /// Receives this row's delete and drill-in commands. The owner applies its own guards again
    /// before acting.
    /// </summary>
    private readonly WorktreeManagerViewModel _owner;

    public WorktreeRowViewModel(WorktreeRow row, WorktreeManagerViewModel owner)
    {
        Row = row;
        _owner = owner;
    }

    public WorktreeRow Row { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotDeleting))]
    private bool _isDeleting;

    public bool NotDeleting => !IsDeleting;

    public string Path => Row.Path;

    public string PathDisplay => Row.Path;

    /// <summary>
    /// A null or empty branch is shown as "(detached)", and the sort order uses that same text.
    /// </summary>
    public string BranchDisplay => string.IsNullOrEmpty(Row.CurrentBranch) ? "(detached)" : Row.CurrentBranch!;

    public bool IsMain => Row.IsMain;

    public string MainBadge => IsMain ? "main" : string.Empty;

    public bool IsDirty => Row.IsDirty;

    public string DirtyDisplay => Row.DirtyDisplay;

    public string HostingDisplay => Row.HostingDisplay;

    /// <summary>
    /// True when git reports this worktree is prunable — typically
    /// because the on-disk directory has gone away. Render a
    /// "directory missing" pill so the user understands why the worktree
    /// still appears.
    /// </summary>
    public bool DirectoryMissing => Row.IsPrunable;

    public string DirectoryMissingDisplay
        => DirectoryMissing ? "directory missing" : string.Empty;

    /// <summary>
    /// Matches the guard in DeleteWorktreeAsync: deletion is blocked for the main worktree and for
    /// worktrees whose directory is missing.
    /// </summary>
    public bool CanDelete => !IsMain && !DirectoryMissing;

    /// <summary>True when this worktree has uncommitted changes to drill into.</summary>
    public bool CanDrillIn => IsDirty && !DirectoryMissing;

    /// <summary>
    /// Forwards to the owner, which rechecks CanDelete before doing anything.
    /// </summary>
    [RelayCommand]
    private Task DeleteAsync() => _owner.DeleteWorktreeAsync(this);

    [RelayCommand]
    private void DrillIn() => _owner.DrillInto(this);
}
}
