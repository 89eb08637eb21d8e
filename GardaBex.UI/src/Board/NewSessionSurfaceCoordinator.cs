using GardaBex.Git;
using Serilog;

namespace GardaBex.UI.Board;

/// <summary>
/// Pure-C# snapshot of what a directory probe learned. Decoupling this from
/// <see cref="NewSessionSurfaceCoordinator"/> lets the WinUI layer marshal a single
/// immutable value across the thread boundary instead of poking shared state.
/// </summary>
public sealed class ProbeResult
{
    public bool IsGitRepo { get; init; }
    public string? MainRepoPath { get; init; }
    public string? CurrentBranch { get; init; }

    /// <summary>All branches in the order git returned them, current local branch hoisted to row 0.</summary>
    public IReadOnlyList<BranchInfo> Branches { get; init; } = Array.Empty<BranchInfo>();

    /// <summary>
    /// Worktrees keyed by branch name for O(1) row-join. Built in
    /// <see cref="NewSessionSurfaceCoordinator.BuildWorktreeMap"/> with first-wins
    /// de-duplication so a repo with `git worktree list` showing two entries for the
    /// same <c>Branch</c> doesn't crash the dialog at <c>Dictionary&lt;string, _&gt;</c>
    /// add time.
    /// </summary>
    public IReadOnlyDictionary<string, WorktreeInfo> WorktreesByBranch { get; init; }
        = new Dictionary<string, WorktreeInfo>(StringComparer.Ordinal);

    /// <summary>Non-empty when probing was skipped (e.g. git unavailable). Surfaces can render this inline.</summary>
    public string DisabledReason { get; init; } = string.Empty;

    /// <summary>
    /// Rich worktree rows for the Worktrees-mode list. Computed on each directory change
    /// (uncommon) rather than on every mode-toggle (frequent). Sort order: hosting session
    /// count ascending, then by most-recent commit on the worktree's branch (descending).
    /// </summary>
    public IReadOnlyList<WorktreeRow> Worktrees { get; init; } = Array.Empty<WorktreeRow>();
}

/// <summary>
/// Pure-C# state holder for the surface shared by <c>NewSessionDialog</c> and the unified
/// <c>SessionComposerPane</c> (kanban empty state). Owns:
/// <list type="bullet">
///   <item>Debounced async probe of a working directory: <c>IsGitRepoAsync</c>, then
///     <c>GetMainRepoPathAsync</c> + <c>GetCurrentBranchAsync</c> + <c>ListBranchesAsync</c>
///     in parallel, then <c>ListWorktreesAsync</c> on the main repo path.</item>
///   <item>Branch filter (substring, case-insensitive) used by the combobox autocomplete.</item>
///   <item>Fetch policy: no auto fetch for manually entered directories; no repeat auto fetch for the same directory.</item>
///   <item>Worktree-collision join: branch → existing worktree (or null).</item>
/// </list>
/// The coordinator never touches any UI types; the WinUI surface owns event wiring,
/// focus policy, and element-by-element population. This split keeps the logic shared by
/// the pane and the dialog tested in one place.
/// </summary>
public sealed class NewSessionSurfaceCoordinator
{
    private readonly IGitService _gitService;
    private readonly bool _isGitAvailable;
    private readonly TimeSpan _debounceDelay;
    private readonly TimeSpan _fetchTimeout;
    private readonly Func<string, (string? Title, int Count)>? _hostingSessionLookup;
    private readonly ILogger? _logger;

    private CancellationTokenSource? _probeCts;
    private string? _lastAutoFetchedDirectory;

    /// <summary>Snapshot of the most recent successful probe. Read from the WinUI thread after <see cref="OnDirectoryChangedAsync"/> returns.</summary>
    public ProbeResult LastProbe { get; private set; } = new();

    public bool IsFetchInFlight { get; private set; }

    /// <summary>True when the last fetch failed; reset to false on a successful retry.</summary>
    public bool IsFetchStale { get; private set; }

    public string? LastFetchStdErr { get; private set; }

    /// <param name="hostingSessionLookup">
    /// Returns the title and count of any running session whose <c>WorkingDirectory</c>
    /// matches the supplied path. Drives the red warning banner. Defaults to "no riders"
    /// when null (useful in tests that don't care about the banner).
    /// </param>
    public NewSessionSurfaceCoordinator(
        IGitService gitService,
        bool isGitAvailable,
        TimeSpan? debounceDelay = null,
        TimeSpan? fetchTimeout = null,
        Func<string, (string? Title, int Count)>? hostingSessionLookup = null,
        ILogger? logger = null)
    {
        _gitService = gitService;
        _isGitAvailable = isGitAvailable;
        _debounceDelay = debounceDelay ?? TimeSpan.FromMilliseconds(250);
        _fetchTimeout = fetchTimeout ?? TimeSpan.FromSeconds(10);
        _hostingSessionLookup = hostingSessionLookup;
        _logger = logger;
    }

    /// <summary>
    /// Called from the WinUI surface's directory TextBox <c>TextChanged</c> handler. Cancels
    /// any in-flight probe from the previous keystroke before scheduling the next, so a fast
    /// typist doesn't pile up probes. Debounced by <c>DebounceDelay</c>.
    /// </summary>
    public async Task<ProbeResult> OnDirectoryChangedAsync(string? directory, CancellationToken externalCt = default)
    {
        // Cancelling the previous token source makes the older call return its LastProbe instead
        // of publishing a result. The old source is replaced but never disposed here.
        _probeCts?.Cancel();
        var linked = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        _probeCts = linked;

        try
        {
            if (_debounceDelay > TimeSpan.Zero)
            {
                // Cancellation during the delay lands in the catch below, so a keystroke inside
                // the debounce window never starts git work.
                await Task.Delay(_debounceDelay, linked.Token).ConfigureAwait(false);
            }

            // Only a cancellation of the linked token is caught. Any other exception from the
            // probe propagates to the caller.
            return await ProbeAsync(directory, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // The caller cancelled because the user typed another character. Don't publish a
            // stale result - keep the previous LastProbe in place.
            return LastProbe;
        }
    }

    /// <summary>
    /// Run a probe immediately (no debounce). Used by the folder-library auto-pick path and
    /// internal coordinator wiring; surfaces should prefer <see cref="OnDirectoryChangedAsync"/>.
    /// </summary>
    public async Task<ProbeResult> ProbeAsync(string? directory, CancellationToken ct = default)
    {
        if (!_isGitAvailable)
        {
            LastProbe = new ProbeResult { DisabledReason = "git not available" };
            return LastProbe;
        }

        // An empty, whitespace or nonexistent path gets the same "Not a git repo" reason as a real
        // non-repo, so the surface shows one message for all three cases.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            LastProbe = new ProbeResult { DisabledReason = "Not a git repo" };
            return LastProbe;
        }

        var isRepo = await _gitService.IsGitRepoAsync(directory, ct).ConfigureAwait(false);
        if (!isRepo)
        {
            LastProbe = new ProbeResult { DisabledReason = "Not a git repo" };
            return LastProbe;
        }

        // These three calls start before any is awaited, so they run concurrently against the same
        // directory.
        var mainTask = _gitService.GetMainRepoPathAsync(directory, ct);
        var branchTask = _gitService.GetCurrentBranchAsync(directory, ct);
        var listBranchesTask = _gitService.ListBranchesAsync(directory, ct);

        var main = await mainTask.ConfigureAwait(false);
        // The worktree listing has to wait for the main repo path, but it still overlaps the
        // branch calls that are in flight.
        var worktreesTask = _gitService.ListWorktreesAsync(main, ct);

        var currentBranch = await branchTask.ConfigureAwait(false);
        var branches = await listBranchesTask.ConfigureAwait(false);
        var worktrees = await worktreesTask.ConfigureAwait(false);

        // The map and the worktree rows are built from the same worktree list. A branch checked
        // out in two worktrees gets two rows but only one map entry.
        var worktreeMap = BuildWorktreeMap(worktrees);
        var ordered = OrderBranches(branches, currentBranch);

        // Build the rich worktree rows. Probes GetWorktreeStatusAsync for all worktrees in
        // parallel to compute IsDirty + UnpushedCount and joins HostingSessionCount from the
        // caller-supplied lookup.
        var rows = await BuildWorktreeRowsAsync(worktrees, branches, ct).ConfigureAwait(false);

        // LastProbe is replaced in a single assignment and never mutated in place, so readers see
        // either the old snapshot or the new one.
        LastProbe = new ProbeResult
        {
            IsGitRepo = true,
            MainRepoPath = main,
            CurrentBranch = currentBranch,
            Branches = ordered,
            WorktreesByBranch = worktreeMap,
            Worktrees = rows,
        };
        return LastProbe;
    }

    /// <summary>
    /// Materialize WorktreeRow list with parallel-probed status. Uses Task.WhenAll so status
    /// probes race concurrently rather than one at a time. A worktree whose status probe fails
    /// (timeout / process error) is treated as clean with no unpushed commits rather than
    /// blowing up the mode toggle - the row simply renders without the red accent dot/pill.
    ///
    /// Sort order: (1) HostingSessionCount ascending;
    /// (2) most-recent commit on <c>Branch</c> descending as a tie-break.
    /// </summary>
    private async Task<IReadOnlyList<WorktreeRow>> BuildWorktreeRowsAsync(
        IReadOnlyList<WorktreeInfo> worktrees,
        IReadOnlyList<BranchInfo> branches,
        CancellationToken ct)
    {
        // An empty list skips Task.WhenAll and the dictionary build.
        if (worktrees.Count == 0) return Array.Empty<WorktreeRow>();

        var statusTasks = new Task<(bool IsDirty, int UnpushedCount)>[worktrees.Count];
        for (int i = 0; i < worktrees.Count; i++)
        {
            var path = worktrees[i].Path;
            // Each status probe is wrapped so a failure yields a clean default. Only cancellation
            // escapes and fails the whole WhenAll.
            statusTasks[i] = ProbeStatusSafelyAsync(path, ct);
        }
        var statuses = await Task.WhenAll(statusTasks).ConfigureAwait(false);

        var branchByName = new Dictionary<string, BranchInfo>(StringComparer.Ordinal);
        foreach (var b in branches)
        {
            // Only local branches are indexed because worktrees check out local branches. If the
            // same name appears twice, the first entry wins.
            if (b.Kind == BranchKind.Local && !branchByName.ContainsKey(b.Name))
                branchByName[b.Name] = b;
        }

        var rows = new List<WorktreeRow>(worktrees.Count);
        for (int i = 0; i < worktrees.Count; i++)
        {
            var wt = worktrees[i];
            var status = statuses[i];
            string? hostingTitle = null;
            int hostingCount = 0;
            // With no lookup supplied, every row gets a count of 0 and a null title, so ordering
            // falls back to commit recency alone.
            if (_hostingSessionLookup is not null)
            {
                try
                {
                    var hostInfo = _hostingSessionLookup(wt.Path);
                    hostingTitle = hostInfo.Title;
                    hostingCount = hostInfo.Count;
                }
                catch (Exception ex)
                {
                    // Don't swallow exceptions silently - log + continue with empty defaults.
                    // A buggy lookup shouldn't black-hole the worktree pane.
                    _logger?.Warning(ex, "hostingSessionLookup threw for {Path}", wt.Path);
                }
            }
            rows.Add(new WorktreeRow(
                wt.Path,
                wt.Branch,
                status.IsDirty,
                status.UnpushedCount,
                hostingTitle,
                hostingCount,
                IsMain: wt.IsMain,
                IsPrunable: false));
        }

        // List.Sort is not stable, so rows with equal count and equal commit time can come out in
        // any order.
        rows.Sort((a, b) =>
        {
            // 1. Fewer hosting sessions sort first.
            var by = a.HostingSessionCount.CompareTo(b.HostingSessionCount);
            if (by != 0) return by;

            // 2. Most recent commit on tip first. We use the worktree's CurrentBranch's
            // LastCommitAt as a proxy for "recency of the worktree".
            var ax = branchByName.TryGetValue(a.CurrentBranch, out var ba) ? ba.LastCommitAt : default;
            var bx = branchByName.TryGetValue(b.CurrentBranch, out var bb) ? bb.LastCommitAt : default;
            // The operands are swapped on purpose to get descending order, newest commit first.
            return bx.CompareTo(ax);
        });

        return rows;
    }

    /// <summary>
    /// Wraps <see cref="IGitService.GetWorktreeStatusAsync"/> in a try/catch so that a single
    /// hung or failing process probe doesn't blow up the whole mode toggle for the user. On
    /// failure we assume clean with no unpushed commits and let the user proceed.
    /// </summary>
    private async Task<(bool IsDirty, int UnpushedCount)> ProbeStatusSafelyAsync(string path, CancellationToken ct)
    {
        try
        {
            return await _gitService.GetWorktreeStatusAsync(path, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that OnDirectoryChangedAsync can drop the whole probe
            // instead of publishing clean defaults for unfinished rows.
            throw; // Surface coordinator catches and falls back to LastProbe.
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "GetWorktreeStatusAsync failed for {Path}; treating as clean", path);
            return (IsDirty: false, UnpushedCount: 0);
        }
    }

    private static IReadOnlyDictionary<string, WorktreeInfo> BuildWorktreeMap(IReadOnlyList<WorktreeInfo> worktrees)
    {
        var map = new Dictionary<string, WorktreeInfo>(StringComparer.Ordinal);
        foreach (var info in worktrees)
        {
            // Worktrees with no branch (for example detached HEAD) cannot be joined by name, so
            // they never enter the map.
            if (string.IsNullOrEmpty(info.Branch)) continue;
            // First wins; ignore later duplicates of the same branch (rare with git worktree add,
            // but a legal state if the user manually creates two paths checking out the same branch).
            if (!map.ContainsKey(info.Branch)) map[info.Branch] = info;
        }
        return map;
    }

    /// <summary>
    /// Order branches so the current branch sits at row 0 with an accent indicator dot.
    /// If <paramref name="currentBranch"/> doesn't match any branch (e.g. detached HEAD),
    /// the original order is preserved.
    /// </summary>
    private static IReadOnlyList<BranchInfo> OrderBranches(IReadOnlyList<BranchInfo> branches, string? currentBranch)
    {
        BranchInfo? current = null;
        if (!string.IsNullOrEmpty(currentBranch))
        {
            // Only a local branch can match. A remote branch whose name equals the current branch
            // is never hoisted.
            current = branches.FirstOrDefault(b => b.Kind == BranchKind.Local
                                                   && string.Equals(b.Name, currentBranch, StringComparison.Ordinal));
        }

        var list = new List<BranchInfo>(branches.Count);
        if (current is not null) list.Add(current);
        foreach (var b in branches)
        {
            // Reference equality removes just the one hoisted instance, so duplicates that are
            // equal in value keep their place in the list.
            if (current is null || !ReferenceEquals(b, current))
            {
                list.Add(b);
            }
        }
        return list;
    }

    /// <summary>
    /// Filter the cached branch list by case-insensitive substring. Order is preserved
    /// from <see cref="ProbeResult.Branches"/>. Returns the same reference when the
    /// query is empty so callers can use referential equality as a fast path.
    /// </summary>
    public IReadOnlyList<BranchInfo> FilterBranches(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return LastProbe.Branches;
        // Calling ToArray makes a new array on every non-empty query, so reference equality with
        // LastProbe.Branches holds only for an empty query. Example: "FEAT" matches "feature/x".
        return LastProbe.Branches.Where(b => b.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>
    /// Returns the existing worktree pointing at <paramref name="branch"/>, or null. For remote
    /// rows, strips the <c>remote/</c> prefix and looks up the underlying local branch name
    /// (creating from a remote creates a local tracking branch, not a new remote branch).
    /// </summary>
    public WorktreeInfo? GetExistingWorktreeForBranch(BranchInfo branch)
    {
        // The lookup uses the ordinal comparer of the map, so "Main" and "main" are different
        // keys.
        var key = StripRemotePrefix(branch);
        return LastProbe.WorktreesByBranch.TryGetValue(key, out var info) ? info : null;
    }

    public static string StripRemotePrefix(BranchInfo branch)
    {
        if (branch.Kind != BranchKind.Remote) return branch.Name;
        // Only the text up to the first slash is removed. Example: "origin/feature/x" becomes
        // "feature/x". A remote name with no slash is returned unchanged.
        var slash = branch.Name.IndexOf('/');
        return slash < 0 ? branch.Name : branch.Name[(slash + 1)..];
    }

    /// <summary>
    /// Apply the auto-fetch policy: manually entered directories never auto-fetch, non-repos
    /// never auto-fetch, and a directory that was already auto-fetched is not fetched again,
    /// avoiding spammy fetches while the user wanders the saved-folders list.
    /// </summary>
    public bool ShouldAutoFetch(string directory, DirectorySource source)
    {
        // This check reads LastProbe, so the result is only meaningful after a probe of this same
        // directory has finished.
        if (source == DirectorySource.Typed) return false;
        if (!LastProbe.IsGitRepo) return false;
        // Any repeat hit on the same directory is suppressed so re-picking a folder doesn't re-fetch.
        if (string.Equals(_lastAutoFetchedDirectory, directory, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// Run a single auto/manual fetch, capping at <see cref="_fetchTimeout"/>. The caller
    /// (WinUI surface) updates UI affordances on its dispatcher based on the resulting
    /// <see cref="IsFetchInFlight"/> / <see cref="IsFetchStale"/> flags.
    /// </summary>
    public async Task<GitResult> FetchAsync(string directory, bool isAuto, CancellationToken externalCt = default)
    {
        IsFetchInFlight = true;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
            // The timeout and the external token cancel the same linked token. Either one makes
            // the git call throw, and the flags below are left unchanged.
            linked.CancelAfter(_fetchTimeout);

            var result = await _gitService.FetchAsync(directory, linked.Token).ConfigureAwait(false);
            // Any nonzero exit code marks the fetch as stale, and the next successful fetch clears
            // it. The stderr text is kept only while the fetch is stale.
            IsFetchStale = result.ExitCode != 0;
            LastFetchStdErr = IsFetchStale ? result.StdErr : null;
            // Only a completed auto fetch records the directory. A fetch that failed with a
            // nonzero exit still counts, but a cancelled or timed-out one throws before this line,
            // so it can be retried.
            if (isAuto) _lastAutoFetchedDirectory = directory;
            return result;
        }
        finally
        {
            // The in-flight flag is reset on every path, including cancellation. A second fetch
            // running at the same time would clear it early.
            IsFetchInFlight = false;
        }
    }
}
