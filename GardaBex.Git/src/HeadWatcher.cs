using System.IO;

using Serilog;

namespace GardaBex.Git;

/// <summary>
/// Owns one FileSystemWatcher and at most one pending debounce token; all mutable state is read and
/// swapped under _gate so Dispose can race with watcher callbacks.
/// </summary>
public class HeadWatcher : IDisposable
{
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(100);

    private readonly Object _gate = new();
    private readonly ILogger _logger;
    private readonly TimeSpan _debounce;
    private readonly string _effectiveCwd;

    private FileSystemWatcher? _fsw;
    private CancellationTokenSource? _debounceCts;
    private Boolean _disposed;

    /// <summary>
    /// Watches the .git/HEAD file (for a regular repository checkout) or the gitdir's HEAD (for a
    /// worktree) for the given effective cwd, and raises <see cref="HeadChanged"/> (debounced) when
    /// the file changes — which happens on branch switch, commit, or reset.
    /// If the directory is not a git repo, the HEAD path cannot be resolved, or the watcher fails to
    /// start, the instance is inert (no events). Only null arguments cause an exception.
    /// </summary>
    public HeadWatcher(String effectiveCwd, ILogger logger)
        : this(effectiveCwd, logger, DefaultDebounce)
    {
    }

    /// <summary>
    /// The HEAD path is resolved once here; if the repository is created or converted later, this
    /// instance stays inert and a new one must be built.
    /// </summary>
    public HeadWatcher(String effectiveCwd, ILogger logger, TimeSpan debounce)
        : this(
              effectiveCwd,
              logger,
              debounce,
              TryResolveHeadPath(effectiveCwd, logger))
    {
    }

    /// <summary>
    /// Builds a watcher watching an explicit HEAD file path (rather than resolving it from the cwd).
    /// This matters for a git worktree: its HEAD lives in the worktree's gitdir
    /// (<c>&lt;bareRepo&gt;/worktrees/&lt;name&gt;/HEAD</c>) and moves when a commit/switch happens
    /// inside the worktree, while the main repo's <c>.git/HEAD</c> never does — so watching the wrong
    /// file means the watcher never fires. A path that does not exist yields an inert watcher.
    /// </summary>
    public static HeadWatcher FromHeadPath(String effectiveCwd, String headPath, ILogger logger)
    {
        return FromHeadPath(effectiveCwd, headPath, logger, DefaultDebounce);
    }

    public static HeadWatcher FromHeadPath(String effectiveCwd, String headPath, ILogger logger, TimeSpan debounce)
    {
        ArgumentNullException.ThrowIfNull(headPath);
        // A missing file is treated like an unresolvable path, giving an inert watcher rather than
        // an exception.
        String? resolved = SafeFileExists(headPath) ? headPath : null;
        return new HeadWatcher(effectiveCwd, logger, debounce, resolved);
    }

    private HeadWatcher(String effectiveCwd, ILogger logger, TimeSpan debounce, String? resolvedHeadPath)
    {
        // Null checks run after the public overloads have already resolved the path, so a null cwd
        // can reach TryResolveHeadPath first, where Path.Combine throws and the catch turns it
        // into a null path.
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(effectiveCwd);

        _effectiveCwd = effectiveCwd;
        _logger = logger;
        _debounce = debounce;

        WatchedHeadPath = resolvedHeadPath;
        if (WatchedHeadPath == null)
        {
            return; // No watcher could be set up, it is inert.
        }

        try
        {
            String dir = Path.GetDirectoryName(WatchedHeadPath)!;
            String file = Path.GetFileName(WatchedHeadPath)!;
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file))
            {
                return; // Nothing usable to watch.
            }

            // Filtering on the bare file name keeps sibling files in the git directory from
            // triggering events; Renamed matters because git writes HEAD through a lock file that
            // is renamed into place.
            FileSystemWatcher fsw = new FileSystemWatcher(dir, file)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };
            fsw.Changed += OnFsEvent;
            fsw.Created += OnFsEvent;
            fsw.Renamed += OnFsEvent;
            fsw.Error += OnFsError;
            fsw.EnableRaisingEvents = true;
            _fsw = fsw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "HeadWatcher: could not start FileSystemWatcher for {Path}; watcher will be inert.", WatchedHeadPath);
            _fsw = null;
        }
    }

    public event EventHandler? HeadChanged;

    public String? WatchedHeadPath { get; }

    public String EffectiveCwd => _effectiveCwd;

    public Boolean IsInert => _fsw == null;

    /// <summary>Test hook: raises <see cref="HeadChanged"/> immediately (synchronously) without any FS watcher.</summary>
    internal void RaiseHeadChangedForTest()
    {
        RaiseHeadChanged();
    }

    private void OnFsEvent(Object sender, FileSystemEventArgs e)
    {
        ScheduleDebouncedRaise();
    }

    private void OnFsError(Object sender, ErrorEventArgs e)
    {
        _logger.Warning(e.GetException(), "HeadWatcher: FileSystemWatcher reported an error for {Path}.", WatchedHeadPath);
    }

    /// <summary>
    /// Each file event replaces the pending token, so a burst of events within the debounce window
    /// yields one raise after the last event, e.g. events at 0, 40 and 90 ms with a 100 ms debounce
    /// raise once near 190 ms.
    /// </summary>
    private void ScheduleDebouncedRaise()
    {
        // The token is created outside the lock so the critical section stays short; if disposal
        // has already happened it is thrown away unused.
        CancellationTokenSource newCts = new CancellationTokenSource();
        CancellationTokenSource? previousCts;
        CancellationToken newToken;
        lock (_gate)
        {
            if (_disposed)
            {
                newCts.Dispose();
                return;
            }
            previousCts = _debounceCts;
            _debounceCts = newCts;
            newToken = newCts.Token;
        }

        try
        {
            // Cancelling outside the lock is fine because the old token is no longer reachable
            // from the field; only this caller cancels it.
            previousCts?.Cancel();
            previousCts?.Dispose();
        }
        catch (ObjectDisposedException)
        {
            // Safe: a previous debounce was already cancelled/disposed.
        }

        Task.Delay(_debounce, newToken).ContinueWith(t =>
        {
            if (t.IsCanceled)
            {
                return;
            }

            lock (_gate)
            {
                // The reference check drops a delay that finished just as a newer event replaced
                // its token, so a stale timer cannot raise alongside the newer one.
                if (_disposed || !ReferenceEquals(_debounceCts, newCts))
                {
                    return;
                }
            }

            // Raised on a thread-pool thread; subscribers must marshal to a UI thread themselves.
            RaiseHeadChanged();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// The handler is captured under the lock, but a Dispose that lands after the capture can still
    /// see one final invocation.
    /// </summary>
    private void RaiseHeadChanged()
    {
        EventHandler? handler;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            handler = HeadChanged;
        }

        if (handler == null)
        {
            return;
        }

        // Invoking each delegate separately means one throwing subscriber is logged and the rest
        // still run.
        foreach (Delegate d in handler.GetInvocationList())
        {
            try
            {
                ((EventHandler)d).Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HeadWatcher: subscriber threw while handling HeadChanged.");
            }
        }
    }

    /// <summary>
    /// Any exception from File.Exists maps to false, so a bad path string gives an inert watcher
    /// instead of failing construction.
    /// </summary>
    private static Boolean SafeFileExists(String path)
    {
        try
        {
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves the absolute path to the HEAD file the HeadWatcher should watch for a given cwd.
    /// Returns null if it cannot be determined (not a git repo, unreadable, etc.).
    /// </summary>
    private static String? TryResolveHeadPath(String cwd, ILogger logger)
    {
        try
        {
            String gitMarker = Path.Combine(cwd, ".git");

            // Case 1: cwd/.git is a directory → regular repository, watch its HEAD file.
            if (Directory.Exists(gitMarker))
            {
                String head = Path.Combine(gitMarker, "HEAD");
                return File.Exists(head) ? head : null;
            }

            // Case 2: cwd/.git is a text file (gitdir: pointer) → worktree/submodule, watch the gitdir HEAD.
            if (File.Exists(gitMarker))
            {
                // Only the first gitdir line counts; a pointer file without one falls through to
                // null.
                foreach (String rawLine in File.ReadAllLines(gitMarker))
                {
                    String line = rawLine.Trim();
                    if (line.StartsWith("gitdir:", StringComparison.OrdinalIgnoreCase))
                    {
                        String gitDir = line.Substring("gitdir:".Length).Trim();
                        if (string.IsNullOrEmpty(gitDir))
                        {
                            return null;
                        }
                        if (!Path.IsPathRooted(gitDir))
                        {
                            // A relative gitdir is resolved against the working directory, e.g.
                            // "../.git/worktrees/foo" from /src/foo becomes
                            // /src/.git/worktrees/foo.
                            gitDir = Path.GetFullPath(Path.Combine(cwd, gitDir));
                        }
                        String head = Path.Combine(gitDir, "HEAD");
                        return File.Exists(head) ? head : null;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "HeadWatcher: could not resolve HEAD path for {Cwd}; watcher will be inert.", cwd);
        }

        return null;
    }

    public void Dispose()
    {
        FileSystemWatcher? fsw;
        CancellationTokenSource? debounceCts;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Setting the flag first under the lock makes repeated Dispose calls no-ops and stops
            // any debounce already in flight from raising.
            _disposed = true;
            fsw = _fsw;
            debounceCts = _debounceCts;
            _fsw = null;
            _debounceCts = null;
        }

        if (fsw != null)
        {
            try
            {
                // Events are switched off and unhooked before disposal so no late callback reaches
                // a half-disposed instance.
                fsw.EnableRaisingEvents = false;
                fsw.Changed -= OnFsEvent;
                fsw.Created -= OnFsEvent;
                fsw.Renamed -= OnFsEvent;
                fsw.Error -= OnFsError;
                fsw.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "HeadWatcher: error disposing FileSystemWatcher for {Path}.", WatchedHeadPath);
            }
        }

        if (debounceCts != null)
        {
            try
            {
                debounceCts.Cancel();
                debounceCts.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // Safe, cancelling an already-cancelled/disposed CTS is fine.
            }
        }
    }
}
