using System.Collections.ObjectModel;
using GardaBex.Core;
using GardaBex.Git;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace GardaBex.UI.Board;

/// <summary>
/// Backs <c>SwitchBranchDialog</c>. Exposes branch listing, filtering,
/// fetch and pull for the dialog.
///
/// Both <see cref="FetchAsync"/> and <see cref="PullAsync"/> are wired into
/// the dialog's Tools row; the switch itself happens after this dialog
/// returns, so no <c>SwitchAsync</c> is wired here.
/// </summary>
public sealed partial class SwitchBranchDialogViewModel : ObservableObject
{
    private readonly IGitService _git;
    private readonly IToastService _toasts;
    private readonly string _workingDirectory;
    private readonly ILogger _logger;
    private readonly IDispatcher? _dispatcher;
    /// <summary>
    /// Rebuilt on every refresh; the filter reads from this full list so narrowing the query never
    /// loses rows.
    /// </summary>
    private readonly List<BranchRowViewModel> _allRows = [];
    private IReadOnlyDictionary<string, string> _inUseByOtherWorktree =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// True while a <c>LoadAsync</c>, <c>FetchAsync</c> or <c>PullAsync</c>
    /// is in flight, so the dialog can disable actions to prevent re-entry.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInteractionEnabled),
        nameof(CanInvokeFetch), nameof(CanInvokePull), nameof(CanSwitch))]
    private bool _isBusy;

    /// <summary>
    /// Set only after a successful fetch, in local time.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _lastFetchedAt;

    /// <summary>
    /// True when the current branch has a tracking upstream. Pull is
    /// disabled when false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInvokePull))]
    private bool _canPull;

    /// <summary>
    /// In-place update target for the dialog's ListView. The collection
    /// instance is never swapped; its contents are cleared and refilled.
    /// </summary>
    public ObservableCollection<BranchRowViewModel> FilteredBranches { get; } = [];

    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _branchQuery = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSwitch))]
    private BranchRowViewModel? _selectedBranch;

    /// <summary>
    /// Name of the branch the user picked, set by
    /// <see cref="TryCommitSelection"/>. Null until then.
    /// </summary>
    public string? SelectedBranchName { get; private set; }

    /// <summary>Current branch; passed in by the opener so we can mark it.</summary>
    public string? CurrentBranch { get; }

    /// <summary>
    /// Inverse of <see cref="IsBusy"/>, exposed as a named computed property
    /// so the dialog's XAML can bind to it.
    /// </summary>
    public bool IsInteractionEnabled => !IsBusy;

    /// <summary>
    /// True when fetch is currently permitted.
    /// </summary>
    public bool CanInvokeFetch => !IsBusy;

    /// <summary>
    /// True when pull is currently permitted: not busy AND a known upstream.
    /// </summary>
    public bool CanInvokePull => CanPull && !IsBusy;

    /// <summary>
    /// True when the switch can complete: not busy and a selectable row has
    /// been picked. Read by <see cref="TryCommitSelection"/>.
    /// </summary>
    public bool CanSwitch => !IsBusy && SelectedBranch is not null && SelectedBranch.IsSelectable;

    public SwitchBranchDialogViewModel(
        IGitService git,
        string workingDirectory,
        string? currentBranch,
        IToastService toasts,
        ILogger logger,
        IDispatcher? dispatcher = null)
    {
        _git = git;
        _workingDirectory = workingDirectory;
        _toasts = toasts;
        _logger = logger;
        _dispatcher = dispatcher;
        CurrentBranch = currentBranch;
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the UI thread. Property setters on
    /// this view model are binding targets, so updates made after an
    /// awaited call are marshalled through the dispatcher. Null dispatcher
    /// (test harness) just runs inline.
    /// </summary>
    private void OnUi(Action action)
    {
        // Inline when already on the UI thread, so synchronous callers and tests see the update
        // before this returns.
        if (_dispatcher is null || _dispatcher.HasThreadAccess)
        {
            action();
            return;
        }
        // Queued work runs later, so state set here is not visible to the caller right after OnUi
        // returns.
        _dispatcher.TryEnqueue(action);
    }

    /// <summary>
    /// Populates <see cref="FilteredBranches"/> from
    /// <c>IGitService.ListBranchesAsync</c> and resolves the upstream-tracking
    /// state via <c>IGitService.HasUpstreamAsync</c> for the Pull button.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Set on the calling thread before the first await, so a second click started in the same
        // turn sees busy.
        IsBusy = true;
        StatusText = "Loading branches…";
        try
        {
            var branches = await _git.ListBranchesAsync(_workingDirectory, ct).ConfigureAwait(false);
            var hasUpstream = await _git.HasUpstreamAsync(_workingDirectory, ct).ConfigureAwait(false);
            // Failure here returns an empty map rather than throwing, so a worktree listing error
            // never fails the whole load.
            var inUse = await ResolveInUseBranchesAsync(ct).ConfigureAwait(false);
            // Stored before ApplyBranches runs on the UI thread, because ApplyBranches reads this
            // field to mark in-use rows.
            _inUseByOtherWorktree = inUse;
            OnUi(() =>
            {
                ApplyBranches(branches);
                CanPull = hasUpstream;
                StatusText = string.Empty;
            });
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "SwitchBranchDialog: LoadAsync failed at {Dir}", _workingDirectory);
            OnUi(() => StatusText = "Failed to load branches.");
        }
        finally
        {
            // Cleared through the dispatcher so it lands after the queued ApplyBranches, keeping
            // actions disabled until the list is refilled.
            OnUi(() => IsBusy = false);
        }
    }

    [RelayCommand]
    private async Task FetchAsync()
    {
        // Guards re-entry from a command invoked while a load, fetch or pull is still running.
        if (IsBusy) return;
        IsBusy = true;
        StatusText = "Fetching…";
        try
        {
            var result = await _git.FetchAsync(_workingDirectory).ConfigureAwait(false);
            // A nonzero exit is reported from stderr instead of throwing; only exceptions from the
            // service reach the catch.
            if (result.ExitCode == 0)
            {
                var branches = await _git.ListBranchesAsync(_workingDirectory).ConfigureAwait(false);
                // Upstream can appear after a fetch creates the remote-tracking ref, so Pull is
                // re-evaluated here.
                var hasUpstream = await _git.HasUpstreamAsync(_workingDirectory).ConfigureAwait(false);
                OnUi(() =>
                {
                    // Stamped on the UI thread together with the new list, so the time and the
                    // rows change in one step.
                    LastFetchedAt = DateTimeOffset.Now;
                    ApplyBranches(branches);
                    CanPull = hasUpstream;
                    StatusText = "Fetched.";
                });
            }
            else
            {
                // Falls back to a fixed message when git wrote nothing to stderr, so the toast
                // never shows an empty body.
                var stderr = string.IsNullOrWhiteSpace(result.StdErr) ? "git fetch failed" : result.StdErr.Trim();
                OnUi(() =>
                {
                    _toasts?.ShowError("Fetch failed", stderr);
                    StatusText = string.Empty;
                });
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "SwitchBranchDialog: FetchAsync threw");
            OnUi(() =>
            {
                _toasts?.ShowError("Fetch failed", ex.Message);
                StatusText = string.Empty;
            });
        }
        finally
        {
            OnUi(() => IsBusy = false);
        }
    }

    [RelayCommand]
    private async Task PullAsync()
    {
        // CanPull is checked again here because the command can run even when the button binding
        // has not caught up.
        if (IsBusy || !CanPull) return;
        IsBusy = true;
        StatusText = "Pulling current branch…";
        try
        {
            var result = await _git.PullAsync(_workingDirectory).ConfigureAwait(false);
            if (result.ExitCode == 0)
            {
                // Summarized before the relist, so a listing failure still leaves the pull's exit
                // code treated as success only up to the catch.
                var summary = SummarizePullStdOut(result.StdOut);
                var branches = await _git.ListBranchesAsync(_workingDirectory).ConfigureAwait(false);
                OnUi(() =>
                {
                    StatusText = summary;
                    ApplyBranches(branches);
                });
            }
            else
            {
                var stderr = string.IsNullOrWhiteSpace(result.StdErr) ? "git pull failed" : result.StdErr.Trim();
                OnUi(() =>
                {
                    _toasts?.ShowError("Pull failed", stderr);
                    StatusText = string.Empty;
                });
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "SwitchBranchDialog: PullAsync threw");
            OnUi(() =>
            {
                _toasts?.ShowError("Pull failed", ex.Message);
                StatusText = string.Empty;
            });
        }
        finally
        {
            OnUi(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Latches the selected branch name and returns false if the selection
    /// isn't committable, so the dialog can stay open.
    /// </summary>
    public bool TryCommitSelection()
    {
        // The null check is repeated so the compiler knows SelectedBranch is non-null on the next
        // line.
        if (!CanSwitch || SelectedBranch is null) return false;
        SelectedBranchName = SelectedBranch.Branch.Name;
        return true;
    }

    /// <summary>
    /// Replaces the contents of <see cref="FilteredBranches"/> in-place from
    /// a fresh branch listing. Marks the current branch and any branches
    /// already checked out in another worktree so the dialog can render the
    /// "in use" badge and disable Switch on those rows.
    /// </summary>
    private void ApplyBranches(IReadOnlyList<BranchInfo> branches)
    {
        _allRows.Clear();
        foreach (var b in branches)
        {
            // Null or empty CurrentBranch marks nothing as current, for example on a detached
            // HEAD.
            var isCurrent = !string.IsNullOrEmpty(CurrentBranch)
                && string.Equals(b.Name, CurrentBranch, StringComparison.Ordinal);
            // Skip "in use" labelling for the current branch — `(current)`
            // already covers it and the current branch is already
            // un-selectable. Otherwise, look up the branch in the
            // resolved set.
            string? inUseByPath = null;
            // The current branch never gets an in-use path, so its row shows only the current
            // badge.
            if (!isCurrent && _inUseByOtherWorktree.TryGetValue(b.Name, out var path))
                inUseByPath = path;
            _allRows.Add(new BranchRowViewModel(b, isCurrent, inUseByPath));
        }

        // Reapplies the current query so a refresh keeps the user's filter.
        ApplyFilter();
    }

    /// <summary>
    /// Resolves which branches are already checked out in some other
    /// worktree of the same repository.
    ///
    /// Filters:
    /// <list type="bullet">
    ///   <item><c>Branch</c> empty — skips detached HEADs.</item>
    ///   <item><c>Branch == CurrentBranch</c> — already shown by the
    ///   (current) badge; labelling it again would be noise.</item>
    /// </list>
    ///
    /// Falls back to an empty map if the worktree listing fails — the dialog
    /// still functions, just without the in-use badges.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> ResolveInUseBranchesAsync(CancellationToken ct)
    {
        try
        {
            var mainRepoPath = await _git.GetMainRepoPathAsync(_workingDirectory, ct).ConfigureAwait(false);
            // Listed from the main repository path so that every linked worktree is included, not
            // only ones below the working directory.
            var worktrees = await _git.ListWorktreesAsync(mainRepoPath, ct).ConfigureAwait(false);
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var wt in worktrees)
            {
                if (string.IsNullOrEmpty(wt.Branch)) continue;
                if (string.Equals(wt.Branch, CurrentBranch, StringComparison.Ordinal)) continue;
                // First entry wins on duplicates — `git worktree list` shouldn't
                // produce duplicate branch holders, but TryAdd keeps behavior
                // deterministic if it ever does.
                map.TryAdd(wt.Branch, wt.Path);
            }
            return map;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "SwitchBranchDialog: ResolveInUseBranchesAsync failed at {Dir}", _workingDirectory);
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Runs on each keystroke; the filter walks the full row list every time.
    /// </summary>
    partial void OnBranchQueryChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // Cleared and refilled rather than replaced, so the ListView binding keeps the same
        // collection instance.
        FilteredBranches.Clear();
        IEnumerable<BranchRowViewModel> rows = _allRows;
        if (!string.IsNullOrWhiteSpace(BranchQuery))
        {
            rows = rows.Where(r =>
                r.Branch.Name.Contains(BranchQuery, StringComparison.OrdinalIgnoreCase));
        }
        foreach (var row in rows) FilteredBranches.Add(row);
    }

    /// <summary>
    /// Maps a captured <c>git pull</c> stdout into a one-line status string.
    /// git writes the terminal summary to stderr in many configurations, so
    /// this is best-effort and returns a generic "Pulled." when stdout
    /// doesn't match.
    /// </summary>
    private static string SummarizePullStdOut(string stdOut)
    {
        if (string.IsNullOrWhiteSpace(stdOut)) return "Pulled.";
        // Case-insensitive so differing capitalization still reports up to date.
        if (stdOut.Contains("Already up to date", StringComparison.OrdinalIgnoreCase))
            return "Already up to date.";
        return "Pulled.";
    }
}
