using System.Collections.ObjectModel;
using GardaBex.Core;
using GardaBex.Core.ChangeView;
using GardaBex.Git;
using GardaBex.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace GardaBex.UI.ChangeView;

/// <summary>
/// View model for the Changes tab. Owns the active session's working-tree diff,
/// the base/commit selectors, the Context Width control, the merge-base + shallow overlay
/// pipeline, and the comment-basket service reconciled against the merged diff.
///
/// <para>
/// Fetch/overlay/basket all run on the thread pool (libgit2 and file I/O are not
/// UI-thread-affine); the tab publishes a fully-built <see cref="DiffModel"/> plus a list of
/// <see cref="CommentBasketEntry"/> back to the UI thread for the diff pane and gutter
/// comments. Any failure leaves the diff pane empty and never disturbs the terminal or the
/// session.
/// </para>
/// </summary>
public sealed partial class ChangesViewModel : ObservableObject
{
    private readonly IGitService _git;
    private readonly IFileSystem _fileSystem;
    private readonly string _sessionsRoot;
    private readonly Func<string> _commentIntroProvider;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger _logger;

    private const int DefaultContextWidth = 3;
    private const int WidestWindowedContext = 25;
    private const int WholeFileContextLines = 1000000;
    private const int MaxWholeFileLines = 5000;

    private Session? _session;
    private CommentBasketService? _basket;
    private string? _mergeBase;
    private bool _activated;
    private bool _refreshing;
    private bool _refreshQueued;
    private bool _suppressWidthRefresh;

    /// <summary>Snapshots of Context Width + expanded files, keyed by session id.</summary>
    private readonly Dictionary<Guid, int> _widthBySession = new();
    private readonly Dictionary<Guid, HashSet<string>> _expandedPathsBySession = new();
    private readonly object _expandedLock = new();

    public ChangesViewModel(
        IGitService git,
        IFileSystem fileSystem,
        string sessionsRoot,
        Func<string> commentIntroProvider,
        IDispatcher dispatcher,
        ILogger logger)
    {
        _git = git ?? throw new ArgumentNullException(nameof(git));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _sessionsRoot = sessionsRoot ?? throw new ArgumentNullException(nameof(sessionsRoot));
        _commentIntroProvider = commentIntroProvider ?? throw new ArgumentNullException(nameof(commentIntroProvider));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Whether this view model has been activated for a session at least once.</summary>
    public bool IsActivated => _activated;

    /// <summary>
    /// Bases dropdown options: the resolved default base branch plus branches from the repo.
    /// Default selection is the resolved default base, otherwise the first listed branch.
    /// </summary>
    public ObservableCollection<string> Bases { get; } = new();

    /// <summary>Commits dropdown options: "all changes" sentinel + commits since merge-base.</summary>
    public ObservableCollection<CommitChoice> Commits { get; } = new();

    /// <summary>Context Width choices: 3 / 10 / 25.</summary>
    public static IReadOnlyList<int> ContextWidths { get; } = new[]
    {
        DefaultContextWidth,
        10,
        WidestWindowedContext,
    };

    [ObservableProperty]
    private string? _selectedBase;

    [ObservableProperty]
    private CommitChoice? _selectedCommit;

    [ObservableProperty]
    private int _contextWidth = DefaultContextWidth;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Published by RefreshAsync after reconciling: the merged diff, the current basket
    /// entries, the expanded paths and the paths too large for whole-file view. Called on
    /// the UI thread.
    /// </summary>
    public Action<DiffModel, IReadOnlyList<CommentBasketEntry>,
        IReadOnlyCollection<string>, IReadOnlyCollection<string>>? DiffProduced { get; set; }

    /// <summary>
    /// Published by ExpandFileAsync / CollapseFileAsync for a SINGLE changed file.
    /// (expanded, tooLarge) – the tab word-diffs that file alone.
    /// </summary>
    public Action<DiffFile, bool, bool>? FileModelProduced { get; set; }

    /// <summary>
    /// Fired by SendSelectedAsync after the flush completes so the Changes tab can send
    /// the host a SwitchToTerminalRequest. Kept as an action so ChangesViewModel stays
    /// free of IIpcDispatcher.
    /// </summary>
    public Action? SwitchToTerminalRequested { get; set; }

    /// <summary>
    /// Attach the Changes view model to <paramref name="session"/>: load its persisted basket,
    /// populate the Bases dropdown (default base + repo branches), select the initial base,
    /// and reload the commits dropdown, which then refreshes the diff.
    /// </summary>
    public async Task ActivateAsync(Session session)
    {
        ArgumentNullException.ThrowIfNull(session);
        _activated = true;

        if (_session?.Id == session.Id && _basket is not null)
        {
            // Already attached - just refresh against the current selection.
            await RefreshAsync().ConfigureAwait(false);
            return;
        }

        _session = session;

        // Restore per-session Context Width. SelectedBase and
        // SelectedCommit intentionally NEVER restore - they always reset to defaults.
        var restoredWidth = _widthBySession.TryGetValue(session.Id, out var w) ? w : DefaultContextWidth;
        await RunOnUiAsync(() =>
        {
            _suppressWidthRefresh = true;
            try { ContextWidth = restoredWidth; }
            finally { _suppressWidthRefresh = false; }
        }).ConfigureAwait(false);

        var worktree = session.WorktreePath ?? session.WorkingDirectory;
        var store = new CommentBasketStore(
            CommentBasketStore.PathFor(_sessionsRoot, session.Correlator),
            _fileSystem,
            _logger);
        _basket = new CommentBasketService(store);
        try { await _basket.LoadAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.Warning(ex, "ChangesViewModel: failed to load basket for {Id}", session.Id); }

        var defaultBase = await _git.ResolveDefaultBaseBranchAsync(worktree).ConfigureAwait(false);
        var branches = await _git.ListBranchesAsync(worktree).ConfigureAwait(false);

        await RunOnUiAsync(() =>
        {
            Bases.Clear();
            // The repo default first, then any other branch.
            if (defaultBase is not null)
            {
                Bases.Add(defaultBase);
            }
            foreach (var b in branches)
            {
                if (b.Name != defaultBase)
                {
                    Bases.Add(b.Name);
                }
            }
            SelectedBase = defaultBase ?? (Bases.Count > 0 ? Bases[0] : null);
        }).ConfigureAwait(false);

        // Base is set - load the commits dropdown, which then runs RefreshAsync.
        await ReloadCommitsAndDiffAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Re-fetch from the session's current worktree, run the merge-base + committed-overlay
    /// pipeline, reconcile the basket against the merged diff, and publish a fresh
    /// <see cref="DiffModel"/> plus the basket entries on the UI thread.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (_session is null || _basket is null || SelectedBase is null)
        {
            return;
        }

        if (_refreshing)
        {
            _refreshQueued = true;
            return;
        }

        _refreshing = true;
        try
        {
            await RunOnUiAsync(() => IsBusy = true).ConfigureAwait(false);
            // Loop so a triggered refresh during an in-flight one still gets a pass at the
            // end. Coalesces rapid bursts.
            do
            {
                _refreshQueued = false;
                await RefreshOnceAsync().ConfigureAwait(false);
            }
            while (_refreshQueued);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ChangesViewModel: refresh failed");
        }
        finally
        {
            _refreshing = false;
            await RunOnUiAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    private async Task RefreshOnceAsync()
    {
        if (_session is null || _basket is null || SelectedBase is null)
        {
            return;
        }

        var worktree = _session.WorktreePath ?? _session.WorkingDirectory;

        // Resolve merge-base of the chosen base against the worktree HEAD.
        _mergeBase = await _git.GetMergeBaseAsync(worktree, SelectedBase).ConfigureAwait(false);

        // The diff's left side: either the chosen commit, or the merge-base ("all changes").
        var left = SelectedCommit?.Hash ?? _mergeBase;
        if (left is null)
        {
            // Nothing to diff against - empty model. The diff pane handles "no changes".
            _logger.Debug("ChangesViewModel: no merge-base against {Base}; nothing to diff", SelectedBase);
            await PublishAsync(DiffModel.Empty, Array.Empty<string>(), Array.Empty<string>()).ConfigureAwait(false);
            return;
        }

        var width = ContextWidth;
        var full = await _git.GetWorkingTreeDiffAsync(worktree, left, width).ConfigureAwait(false);
        var committed = await _git.GetCommittedDiffAsync(worktree, left, "HEAD", width).ConfigureAwait(false);
        var merged = DiffOverlay.Merge(full, committed);

        // Expanded files: the user's opened whole-file view survives auto-refreshes. Each
        // expanded path is spliced with the whole-file model (capped) after the overlay merge.
        var expanded = SnapshotExpanded(_session.Id);
        var tooLarge = new HashSet<string>(StringComparer.Ordinal);
        if (expanded.Count > 0)
        {
            merged = await SpliceExpandedFilesAsync(worktree, left, merged, expanded, tooLarge).ConfigureAwait(false);
        }

        await _basket.ReconcileAsync(merged).ConfigureAwait(false);
        await PublishAsync(merged, expanded, tooLarge).ConfigureAwait(false);
    }

    private void AddExpanded(Guid sessionId, string path)
    {
        lock (_expandedLock)
        {
            if (!_expandedPathsBySession.TryGetValue(sessionId, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                _expandedPathsBySession[sessionId] = set;
            }
            set.Add(path);
        }
    }

    private void RemoveExpanded(Guid sessionId, string path)
    {
        lock (_expandedLock)
        {
            if (_expandedPathsBySession.TryGetValue(sessionId, out var set))
            {
                set.Remove(path);
            }
        }
    }

    private HashSet<string> SnapshotExpanded(Guid sessionId)
    {
        lock (_expandedLock)
        {
            return _expandedPathsBySession.TryGetValue(sessionId, out var set)
                ? new HashSet<string>(set, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Replace each expanded file's windowed model with a whole-file model (capped). Files
    /// that exceed <see cref="MaxWholeFileLines"/> collapse to a widest-window model and are
    /// recorded in <paramref name="tooLarge"/>.
    /// </summary>
    private async Task<DiffModel> SpliceExpandedFilesAsync(
        string worktree,
        string left,
        DiffModel merged,
        HashSet<string> expanded,
        HashSet<string> tooLarge)
    {
        var files = merged.Files.ToList();
        for (var i = 0; i < files.Count; i++)
        {
            var f = files[i];
            if (!expanded.Contains(f.Path) || f.IsBinary || f.Hunks.Count == 0)
            {
                continue;
            }

            // Fetch the WHOLE file: pull both diffs with a context so large it covers the
            // whole file for almost all real sources. If the resulting hunk line-count exceeds
            // the cap, abandon whole-file mode (still keeping it expanded - just with the
            // widest-window data instead).
            var (built, tooBig) = await BuildExpandedFileAsync(worktree, left, f.Path).ConfigureAwait(false);
            if (built is not null)
            {
                files[i] = built;
                if (tooBig)
                {
                    tooLarge.Add(f.Path);
                }
            }
        }
        return new DiffModel(files);
    }

    private async Task<DiffFile?> BuildSingleFileMergedAsync(string worktree, string left, string path, int contextLines)
    {
        var full = await _git.GetWorkingTreeDiffAsync(worktree, left, contextLines, path).ConfigureAwait(false);
        var committed = await _git.GetCommittedDiffAsync(worktree, left, "HEAD", contextLines, path).ConfigureAwait(false);
        var merged = DiffOverlay.Merge(full, committed);
        return merged.Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.Ordinal));
    }

    /// <summary>
    /// Build the merged whole-file model for one expanded path. Returns (model, tooLarge).
    /// model=null when the file has no change (race with a concurrent refresh). tooLarge=true
    /// when more than <see cref="MaxWholeFileLines"/> body rows were produced - caller
    /// records the path in the tooLarge set and the renderer shows the capped note.
    /// </summary>
    private async Task<(DiffFile? File, bool TooLarge)> BuildExpandedFileAsync(string worktree, string left, string path)
    {
        var built = await BuildSingleFileMergedAsync(worktree, left, path, WholeFileContextLines).ConfigureAwait(false);
        if (built is null)
        {
            return (null, false);
        }
        var rows = built.Hunks.Sum(h => h.Lines.Count);
        if (rows <= MaxWholeFileLines)
        {
            return (built, false);
        }
        // Too large: fall back to widest window so the user still sees context around the
        // changes, and mark this path to show the capped note instead of the body hint.
        var capped = await BuildSingleFileMergedAsync(worktree, left, path, WidestWindowedContext).ConfigureAwait(false);
        return (capped ?? built, true);
    }

    /// <summary>
    /// Expand one file: build its whole-file changed-file model (independent of Context
    /// Width), record it in the per-session expanded set, and publish on the UI thread.
    /// A file too large for whole-file view is published with the widest-window model so the
    /// user still sees changes around longer content.
    /// </summary>
    public async Task ExpandFileAsync(string path)
    {
        if (_session is null || SelectedBase is null || string.IsNullOrEmpty(path))
        {
            return;
        }
        var worktree = _session.WorktreePath ?? _session.WorkingDirectory;
        var left = SelectedCommit?.Hash ?? _mergeBase;
        if (left is null)
        {
            return;
        }

        AddExpanded(_session.Id, path);
        var (built, tooLarge) = await BuildExpandedFileAsync(worktree, left, path).ConfigureAwait(false);
        if (built is null)
        {
            RemoveExpanded(_session.Id, path);
            return;
        }

        await RunOnUiAsync(() => FileModelProduced?.Invoke(built, true, tooLarge)).ConfigureAwait(false);
    }

    /// <summary>
    /// Collapse a file back to its windowed (Context Width) presentation.
    /// </summary>
    public async Task CollapseFileAsync(string path)
    {
        if (_session is null || SelectedBase is null || string.IsNullOrEmpty(path))
        {
            return;
        }
        var worktree = _session.WorktreePath ?? _session.WorkingDirectory;
        var left = SelectedCommit?.Hash ?? _mergeBase;
        if (left is null)
        {
            return;
        }

        RemoveExpanded(_session.Id, path);

        var built = await BuildSingleFileMergedAsync(worktree, left, path, ContextWidth).ConfigureAwait(false);
        if (built is null)
        {
            return; // file went from present to clean between fetches - no-op
        }

        await RunOnUiAsync(() => FileModelProduced?.Invoke(built, false, false)).ConfigureAwait(false);
    }

    /// <summary>
    /// Turn-end notification for a session. On a matching session's
    /// turn-end, trigger <see cref="RefreshAsync"/> (best-effort) so an assistant edit lands
    /// in the change view.
    /// </summary>
    public void OnTurnEnd(Guid sessionId)
    {
        if (!_activated || _session is null || _session.Id != sessionId)
        {
            return;
        }
        // Fire-and-forget; RefreshAsync already coalesces concurrent calls so a burst of
        // hooks collapses into one fetch.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Re-fetch the commits dropdown for the current base, reset the selection to
    /// "all changes", and run RefreshAsync. Used by ActivateAsync and by the base-changed
    /// handler.
    /// </summary>
    private async Task ReloadCommitsAndDiffAsync()
    {
        if (_session is null || SelectedBase is null)
        {
            return;
        }

        var worktree = _session.WorktreePath ?? _session.WorkingDirectory;
        var commits = await _git.ListCommitsAsync(worktree, SelectedBase).ConfigureAwait(false);

        await RunOnUiAsync(() =>
        {
            Commits.Clear();
            Commits.Add(new CommitChoice(null, "(all changes since base)"));
            foreach (var c in commits)
            {
                var shortHash = c.Hash.Length >= 7
                    ? c.Hash[..7]
                    : c.Hash;
                Commits.Add(new CommitChoice(c.Hash, $"{shortHash}  {c.Subject}"));
            }
            SelectedCommit = Commits[0];
        }).ConfigureAwait(false);

        await RefreshAsync().ConfigureAwait(false);
    }

    // ---- Comment basket command surface ----

    /// <summary>
    /// Add or replace the basket entry keyed by (<paramref name="file"/>, <paramref name="line"/>,
    /// <paramref name="onDeletedLine"/>). Persists immediately.
    /// </summary>
    public async Task AddCommentAsync(string file, int line, string text, bool onDeletedLine)
    {
        if (_basket is null)
        {
            return;
        }
        await _basket.AddOrUpdateAsync(file, line, text, onDeletedLine).ConfigureAwait(false);
    }

    /// <summary>
    /// Remove the basket entry keyed by (<paramref name="file"/>, <paramref name="line"/>,
    /// <paramref name="onDeletedLine"/>).
    /// </summary>
    public async Task RemoveCommentAsync(string file, int line, bool onDeletedLine)
    {
        if (_basket is null)
        {
            return;
        }
        await _basket.RemoveAsync(file, line, onDeletedLine).ConfigureAwait(false);
    }

    /// <summary>Snapshot of the current basket entries.</summary>
    public IReadOnlyList<CommentBasketEntry> BasketEntries => _basket?.Entries ?? Array.Empty<CommentBasketEntry>();

    /// <summary>
    /// The intro text that will be sent above the comments. Read from settings at
    /// inspect-time so the dialog reflects the current configured value.
    /// </summary>
    public string CurrentIntro => _commentIntroProvider();

    /// <summary>
    /// Send-to-CLI flush: hand <paramref name="intro"/> and the
    /// <paramref name="selected"/> entries to the basket, which writes them to this
    /// session's live PTY, then switch back to the terminal and refresh. No-op if the
    /// session has no PTY.
    /// </summary>
    public async Task SendSelectedAsync(string intro, IReadOnlyList<CommentBasketEntry> selected)
    {
        if (_basket is null || _session is null || selected.Count == 0)
        {
            return;
        }
        var pty = _session.PtySession;
        if (pty is null)
        {
            _logger.Warning("ChangesViewModel: send-to-chat with no live PTY for {Id}", _session.Id);
            return;
        }
        try
        {
            await _basket.FlushAsync(pty, intro, selected).ConfigureAwait(false);
            // Hand focus back to the terminal so the user can immediately type the
            // follow-up turn. Raised on the UI thread.
            await RunOnUiAsync(() => SwitchToTerminalRequested?.Invoke()).ConfigureAwait(false);
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ChangesViewModel: send-to-chat flush failed");
        }
    }

    partial void OnSelectedBaseChanged(string? value)
    {
        if (_session is null || value is null)
        {
            return;
        }
        // Re-roll the commits dropdown against the new base and reset to "all changes"
        // (the commit chooser is per-base, not remembered per-session).
        _ = ReloadCommitsAndDiffAsync();
    }

    partial void OnSelectedCommitChanged(CommitChoice? value)
    {
        if (_session is null)
        {
            return;
        }
        _ = RefreshAsync();
    }

    partial void OnContextWidthChanged(int value)
    {
        if (_session is not null)
        {
            _widthBySession[_session.Id] = value;
        }
        if (_suppressWidthRefresh || _session is null)
        {
            return;
        }
        _ = RefreshAsync();
    }

    private Task PublishAsync(
        DiffModel model,
        IReadOnlyCollection<string> expanded,
        IReadOnlyCollection<string> tooLarge)
    {
        var entries = _basket?.Entries ?? Array.Empty<CommentBasketEntry>();
        var expandedSnapshot = expanded.ToArray();
        var tooLargeSnapshot = tooLarge.ToArray();
        return RunOnUiAsync(() => DiffProduced?.Invoke(model, entries, expandedSnapshot, tooLargeSnapshot));
    }

    /// <summary>
    /// Dispatch <paramref name="action"/> onto the UI thread via the injected dispatcher
    /// and return a task that completes once it has been executed there. Runs it
    /// synchronously when already on the UI thread. If the dispatcher refuses the work
    /// (only during view teardown) the task completes without running it.
    /// </summary>
    private Task RunOnUiAsync(Action action)
    {
        if (_dispatcher.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource();
        var enqueued = _dispatcher.TryEnqueue(() =>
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

        if (!enqueued)
        {
            tcs.TrySetResult();
        }

        return tcs.Task;
    }
}
