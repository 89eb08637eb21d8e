using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using GardaBex.Core.Events;
using GardaBex.Core.HookChannel;
using GardaBex.Core.Notifications;
using GardaBex.HookHelper;

namespace GardaBex.Core;

public class SessionManager : IAsyncDisposable
{
    private readonly GardaBex.ConPty.IPtySessionFactory _ptyFactory;
    private readonly GardaBex.Persistence.IStateStore _stateStore;
    private readonly IClock _clock;
    private readonly Serilog.ILogger _logger;
    private readonly GardaBex.Core.HookChannel.HookSettingsWriter _hookSettingsWriter;
    private readonly Func<Guid, GardaBex.Core.HookChannel.HookChannelServer> _pipeServerFactory;
    private readonly GardaBex.Core.HookChannel.HookEventRouter _hookEventRouter;
    private readonly string _sessionsRoot;
    private readonly string _helperExePath;
    private readonly Func<string, bool> _directoryExists;
    private readonly GardaBex.Git.IGitService? _gitService;
    private readonly GardaBex.Core.ModelPicker.IModelPickerProbeService? _modelPickerProbe;
    private readonly IToastService _toastService;
    /// <summary>
    /// Factory that constructs a HeadWatcher for a working directory, optionally
    /// anchored directly to a known HEAD path (production uses the FromHeadPath
    /// overload that preserves the git.exe-resolved gitDir). Test seam.
    /// </summary>
    private readonly Func<string, string?, GardaBex.Git.HeadWatcher> _headWatcherFactory;
    private readonly Func<string> _claudeRootPathProvider;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<Session> _sessions = new();
    private readonly Dictionary<Guid, GardaBex.Core.HookChannel.HookChannelServer> _pipeServers = new();
    /// <summary>Per-session <c>.git/HEAD</c> watchers (the branch indicator's source of truth).</summary>
    private readonly Dictionary<Guid, GardaBex.Git.HeadWatcher> _headWatchers = new();
    private readonly HashSet<Guid> _terminated = new();
    private readonly HashSet<Guid> _rebindInFlight = new();

    private readonly ConcurrentDictionary<Guid, DateTime> _workingEnteredAt = new();
    private readonly PeriodicTimer _heartbeatTimer = new(TimeSpan.FromSeconds(30));
    private readonly CancellationTokenSource _heartbeatCts = new();
    private readonly Task? _heartbeatTask;
    private bool _disposed;

    /// <summary>Generation gate for permission grants.</summary>
    private readonly ConcurrentDictionary<Guid, GateState> _permissionGates = new();

    /// <summary>
    /// Per-session open background-task count.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, BackgroundTaskState> _backgroundTasks = new();

    /// <summary>
    /// Session ids for which at least one background-task launch or snapshot
    /// has been observed at least once.
    /// </summary>
    private readonly HashSet<Guid> _backgroundEverOpened = new();

    private const int MaxUnrecognisedToolNames = 16;

    /// <summary>
    /// Per-session, bounded set of PreToolUse <c>tool_name</c> values that did
    /// not parse as a foreground or background agent launch.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<string>> _unrecognisedToolNames = new();

    private readonly HashSet<Guid> _driftWarned = new();
    private readonly HashSet<Guid> _foregroundAgentLaunchSeen = new();

    /// <summary>Diagnostic snapshot of the most recent hook event per session.</summary>
    private readonly ConcurrentDictionary<Guid, (HookEventKind Event, DateTime At)> _lastHookEvent = new();

    /// <summary>permission_mode values outside the known set that have already been logged.</summary>
    private readonly HashSet<string> _seenUnknownPermissionModes = new(StringComparer.Ordinal);

    /// <summary>Minimum busy duration before a turn-end finish notification is raised.</summary>
    public TimeSpan MinWorkingDurationForTurnEndNotification { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Controls whether Working → Waiting / Errored transitions on
    /// unfocused sessions are marked Unseen. Defaults to true; the
    /// BoardViewModel flips it to false on any user-settings save when
    /// UnseenOutputHighlightEnabled is off, so the setting takes effect
    /// for the current session without an app restart.
    /// </summary>
    public bool UnseenMarkerEnabled { get; set; } = true;

    public SessionManager(
        GardaBex.ConPty.IPtySessionFactory ptyFactory,
        GardaBex.Persistence.IStateStore stateStore,
        IClock clock,
        Serilog.ILogger logger,
        GardaBex.Core.HookChannel.HookSettingsWriter hookSettingsWriter,
        Func<Guid, GardaBex.Core.HookChannel.HookChannelServer> pipeServerFactory,
        GardaBex.Core.HookChannel.HookEventRouter hookEventRouter,
        string sessionsRoot,
        string helperExePath,
        GardaBex.Git.IGitService? gitService = null,
        IToastService? toastService = null,
        Func<string, bool>? directoryExists = null,
        Func<string, string?, GardaBex.Git.HeadWatcher>? headWatcherFactory = null,
        GardaBex.Core.ModelPicker.IModelPickerProbeService? modelPickerProbe = null,
        Func<string>? claudeRootPathProvider = null,
        bool startHeartbeat = false)
    {
        ArgumentNullException.ThrowIfNull(ptyFactory);
        ArgumentNullException.ThrowIfNull(stateStore);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(hookSettingsWriter);
        ArgumentNullException.ThrowIfNull(pipeServerFactory);
        ArgumentNullException.ThrowIfNull(hookEventRouter);
        ArgumentNullException.ThrowIfNull(sessionsRoot);
        ArgumentNullException.ThrowIfNull(helperExePath);

        _ptyFactory = ptyFactory;
        _stateStore = stateStore;
        _clock = clock;
        _logger = logger;
        _hookSettingsWriter = hookSettingsWriter;
        _pipeServerFactory = pipeServerFactory;
        _hookEventRouter = hookEventRouter;
        _sessionsRoot = sessionsRoot;
        _helperExePath = helperExePath;
        _gitService = gitService;
        _modelPickerProbe = modelPickerProbe;
        _toastService = toastService ?? NopToastService.Instance;
        _directoryExists = directoryExists ?? Directory.Exists;
        // The header watch needs cwd/.git/HEAD only — no git.exe.
        // The production factory passes the git.exe-resolved HEAD path
        // (null outside a repo → inert watcher). The fallback re-probes the
        // layout itself — it's the no-git back-compat default (tests).
        _headWatcherFactory = headWatcherFactory ?? ((cwd, headPath) => headPath is null
            ? new GardaBex.Git.HeadWatcher(cwd, logger)
            : GardaBex.Git.HeadWatcher.FromHeadPath(cwd, headPath, logger));
        _claudeRootPathProvider = claudeRootPathProvider
            ?? (() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"));

        if (startHeartbeat)
        {
            _heartbeatTask = Task.Run(() => RunHeartbeatAsync(_heartbeatCts.Token));
        }
    }

    /// <summary>
    /// Shared backing store for the UI-only <see cref="FocusedSessionId"/>
    /// property. The mutation of this field is done by the VM but the
    /// Unseen-transition logic lives here; surfaced as a nullable
    /// auto-property so the VM can set/clear it without a method-call
    /// dance.
    /// </summary>
    public Guid? FocusedSessionId { get; set; }

    public event EventHandler<SessionAddedEventArgs>? SessionAdded;
    public event EventHandler<SessionRemovedEventArgs>? SessionRemoved;
    public event EventHandler<SessionStatusChangedEventArgs>? SessionStatusChanged;
    public event EventHandler<SessionBackgroundWorkChangedEventArgs>? SessionBackgroundWorkChanged;
    /// <summary>
    /// Fires when a hook event carries a permission_mode value
    /// that differs from the session's cached value. The VM subscribes so
    /// the toolbar indicator updates without polling.
    /// </summary>
    public event EventHandler<SessionPermissionModeChangedEventArgs>? SessionPermissionModeChanged;
    /// <summary>
    /// Fires when a hook event carries a model identifier that differs from
    /// the session's cached value. The VM uses this to keep the toolbar
    /// effort segment's per-model supports&lt;Level&gt; binding in sync
    /// without depending on the next probe tick.
    /// </summary>
    public event EventHandler<SessionModelChangedEventArgs>? SessionModelChanged;
    /// <summary>
    /// Fires when a hook event carries an effort.level value that differs
    /// from the session's cached value. Distinct from
    /// <see cref="SessionModelChanged"/> so the VM can update each
    /// segment's per-model binding independently.
    /// </summary>
    public event EventHandler<SessionEffortChangedEventArgs>? SessionEffortChanged;
    /// <summary>
    /// Distinct from <see cref="SessionRenamed"/>: continuity-preserving, name NOT applied as terminal title.
    /// </summary>
    public event EventHandler<SessionContextClearedEventArgs>? SessionContextCleared;
    public event EventHandler<SessionRenamedEventArgs>? SessionRenamed;
    public event EventHandler<SessionFinishNotificationRequestedEventArgs>? SessionFinishNotificationRequested;
    /// <summary>Unseen marker — per-session edge event for the
    /// VM to mirror into the SessionCardViewModel.IsUnseen collection
    /// without reading the Session Core model directly.</summary>
    public event EventHandler<SessionUnseenChangedEventArgs>? SessionUnseenChanged;
    /// <summary>Fires when a spawn with a resume pointer exits non-zero
    /// before any turn was observed: the pointer is cleared and the
    /// failure reason is carried to the UI.</summary>
    public event EventHandler<SessionResumeFailedEventArgs>? SessionResumeFailed;
    /// <summary>Fires when <see cref="Session.Branch"/> changes. The
    /// Branch property update and this event are both marshalled onto the
    /// composition-root Dispatcher by the consumer.</summary>
    public event EventHandler<SessionBranchChangedEventArgs>? SessionBranchChanged;
    /// <summary>Fires when <see cref="Session.RebindInFlight"/> changes.
    /// Consumers marshal to the UI Dispatcher before mutating
    /// observable session view state.</summary>
    public event EventHandler<SessionRebindInFlightChangedEventArgs>? SessionRebindInFlightChanged;
    /// <summary>Fires when a branch lookup fails. The VM uses this to
    /// surface "branch lookup failed — using previous value: X" through
    /// both the header tooltip and the toast system. The args
    /// carry the failure message.</summary>
    public event EventHandler<SessionBranchLookupFailedEventArgs>? SessionBranchLookupFailed;
    /// <summary>
    /// Fires every time a reconcile pass transitions
    /// <see cref="Session.BranchReconciling"/> or
    /// <see cref="Session.BranchLookupFailed"/>. Unlike
    /// <see cref="SessionBranchChanged"/> and
    /// <see cref="SessionBranchLookupFailed"/>, this fires even when
    /// neither the branch value nor the failure state actually changed
    /// — the consumer needs every flag transition for the stale-branch
    /// tooltip and retry-in-progress affordance.
    /// </summary>
    public event EventHandler<SessionBranchStateChangedEventArgs>? SessionBranchStateChanged;

    public IReadOnlyList<Session> Sessions
    {
        get
        {
            // Synchronous wait on the same gate; the snapshot copy lets callers enumerate without
            // holding the lock.
            _gate.Wait();
            try { return _sessions.ToArray(); }
            finally { _gate.Release(); }
        }
    }

    public async Task AddAsync(Session session, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _sessions.Add(session);
        }
        finally
        {
            _gate.Release();
        }

        Raise(SessionAdded, new SessionAddedEventArgs(session));
    }

    public async Task RemoveAsync(Guid sessionId, TimeSpan stopGrace, CancellationToken ct = default)
    {
        var session = await FindAsync(sessionId, ct).ConfigureAwait(false);
        if (session is null) { return; }

        // Only live sessions (live status or a PTY still attached) need a stop; other sessions are removed directly.
        if (session.Status is SessionStatus.Running or SessionStatus.Working or SessionStatus.Waiting
            or SessionStatus.WaitingForPermission
            || session.PtySession is not null)
        {
            await StopAsync(sessionId, stopGrace, ct).ConfigureAwait(false);
        }

        var correlatorStr = session.Correlator.ToString();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Every per-session ledger is cleared under the gate, so a reused id never inherits
            // gate, background or drift state.
            _sessions.Remove(session);
            _terminated.Remove(sessionId);
            _lastHookEvent.TryRemove(sessionId, out _);
            _permissionGates.TryRemove(sessionId, out _);
            _backgroundTasks.TryRemove(sessionId, out _);
            _backgroundEverOpened.Remove(sessionId);
            _unrecognisedToolNames.Remove(sessionId);
            _driftWarned.Remove(sessionId);
            _foregroundAgentLaunchSeen.Remove(sessionId);
        }
        finally
        {
            _gate.Release();
        }

        // Torn down after the lock is released, because TearDownHookChannelAsync takes _gate
        // itself.
        await TearDownHookChannelAsync(sessionId, correlatorStr, ct).ConfigureAwait(false);
        Raise(SessionRemoved, new SessionRemovedEventArgs(sessionId));
    }


    public async Task SpawnAsync(
        Guid sessionId,
        GardaBex.ConPty.PtySpawnOptions options,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        var session = await FindAsync(sessionId, ct).ConfigureAwait(false);
        if (session is null) { return; }

        var previous = session.Status;
        TransitionStatus(session, SessionStatus.Starting, "spawn");

        try
        {
            // Generate correlator (GUID 1), store in session
            var correlator = Guid.NewGuid();
            session.Correlator = correlator;

            // Write hook settings JSON; returns absolute path
            var settingsPath = await _hookSettingsWriter
                .WriteAsync(correlator, _sessionsRoot, _helperExePath, ct)
                .ConfigureAwait(false);

            // Start the pipe server for this session
            var pipeServer = _pipeServerFactory(correlator);
            pipeServer.Start();

            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _pipeServers[sessionId] = pipeServer;
                // A new spawn clears the terminated mark, so hook events from the new pipe are
                // accepted again.
                _terminated.Remove(sessionId);
            }
            finally { _gate.Release(); }

            // Subscribe to hook events → route
            pipeServer.HookEventReceived += (_, evt) => OnHookEvent(sessionId, evt);

            // Resolve the effective working directory. Extracted as
            // EffectiveCwd(Session) so RebindAsync can reuse the same rule
            // after killing + respawning the PTY with a new cwd.
            var effectiveCwd = EffectiveCwd(session);

            // Pre-spawn cwd existence check. If the effective working
            // directory doesn't exist, fail fast with a friendly "Working
            // directory does not exist: <path>" instead of a mid-spawn error.
            if (!_directoryExists(effectiveCwd))
            {
                // The pipe server and settings file created above are kept; a later Stop/Remove or
                // restart tears them down.
                session.LastError = "Working directory does not exist: " + effectiveCwd;
                session.PtySession = null;
                TransitionStatus(session, SessionStatus.Errored, "spawn");
                return;
            }

            // SpawnAsync builds the command line from scratch. The CommandLine in the options
            // passed in is replaced by the `with` expression below.
            var commandLine = "claude.exe --settings " + QuoteIfHasSpace(settingsPath);

            // Conversation continuity — spawn with --resume <id> only
            // when the id we have was validated as resumable on this machine
            // (same cwd and HasTurn). Otherwise omit --resume.
            var spawnedWithResume =
                !string.IsNullOrEmpty(session.LastClaudeSessionId) &&
                string.Equals(session.LastClaudeSessionCwd, effectiveCwd, StringComparison.Ordinal) &&
                session.LastClaudeSessionHasTurn;
            if (spawnedWithResume)
            {
                commandLine += " --resume " + QuoteIfHasSpace(session.LastClaudeSessionId!);
            }

            if (session.SkipPermissions)
            {
                commandLine += " --dangerously-skip-permissions";
            }

            // Append --model <quoted> when the session has a non-default model.
            string? effectiveModel = null;
            string? effectiveEffort = null;
            if (!string.IsNullOrEmpty(session.Model))
            {
                effectiveModel = QuoteIfHasSpace(session.Model!);
                commandLine = commandLine + " --model " + effectiveModel;
            }
            // The effort flag is added only when the model probe does not say the model lacks
            // effort support. An unavailable or failed probe still appends it.
            if (!string.IsNullOrEmpty(session.Effort)
                && ShouldAppendEffortFlag(model: session.Model, effort: session.Effort!))
            {
                effectiveEffort = QuoteIfHasSpace(session.Effort!);
                commandLine = commandLine + " --effort " + effectiveEffort;
            }

            _logger.Information(
                "Spawning session PTY: sessionId={SessionId} name={Name} commandLine={CommandLine} cwd={Cwd} spawnedWithResume={SpawnedWithResume} lastClaudeSessionId={LastClaudeSessionId} lastClaudeSessionCwd={LastClaudeSessionCwd} effectiveCwdMatch={EffectiveCwdMatch} hasTurn={HasTurn} model={Model} effort={Effort}",
                session.Id,
                session.Name,
                commandLine,
                effectiveCwd,
                spawnedWithResume,
                session.LastClaudeSessionId,
                session.LastClaudeSessionCwd,
                string.Equals(session.LastClaudeSessionCwd, effectiveCwd, StringComparison.Ordinal),
                session.LastClaudeSessionHasTurn,
                effectiveModel ?? "(none)",
                effectiveEffort ?? "(none)");

            var env = BuildChildEnvironment();
            // Browser-open interception: setting BROWSER to the helper exe
            // routes the CLI's browser-open requests through the helper.
            env["BROWSER"] = _helperExePath;
            // Tools inside the terminal check COLORFGBG for dark/light.
            env["COLORFGBG"] = Theming.TerminalColorReporter.ColorFgBg(session.EffectiveTerminalBackground);

            // Only CommandLine, WorkingDirectory and Environment are replaced; other spawn options
            // pass through from the caller.
            var opts = options with
            {
                CommandLine = commandLine,
                WorkingDirectory = effectiveCwd,
                Environment = env,
            };

            var ptySession = await _ptyFactory.SpawnAsync(opts, ct).ConfigureAwait(false);
            session.PtySession = ptySession;
            session.LastError = null;
            // Observation bookkeeping for the resume-failure rule.
            // SpawnedWithResume is set exactly once per spawn; StopAsync
            // reads it back when the process exits non-zero without any
            // hook event having flipped TurnObservedSinceSpawn.
            session.SpawnedWithResume = spawnedWithResume;
            session.TurnObservedSinceSpawn = false;
            // Waiting when spawned with a resume pointer; Running for a
            // fresh session.
            TransitionStatus(session, spawnedWithResume ? SessionStatus.Waiting : SessionStatus.Running, "spawn");
            // Seed the branch on the current branch value, then start the HEAD
            // watcher.
            await SeedBranchAfterSpawnAsync(session, effectiveCwd, ct).ConfigureAwait(false);
            await AttachHeadWatcherAsync(session, effectiveCwd, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the status returns to what it was before Starting instead of being
            // left in a transient state, then the cancellation propagates.
            TransitionStatus(session, previous, "spawn");
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Spawn failed for session {SessionId} ({Name}).", session.Id, session.Name);
            session.LastError = ex.Message;
            session.PtySession = null;
            TransitionStatus(session, SessionStatus.Errored, "error");
        }
    }

    public async Task StopAsync(Guid sessionId, TimeSpan grace, CancellationToken ct = default)
    {
        var session = await FindAsync(sessionId, ct).ConfigureAwait(false);
        if (session is null) { return; }

        // Worktrees are forever. Stopping the session
        // (by user action or app shutdown) releases claude.exe — the worktree
        // directory at session.WorktreePath stays on disk with its uncommitted
        // changes intact. The header watch stops watching by design (a Stopped
        // session does not watch); the last branch value persists on the card.
        DisposeHeadWatcher(sessionId);

        var pty = session.PtySession;
        if (pty is null)
        {
            // Without a PTY there is nothing to stop; the session is still marked terminated so
            // late hooks are ignored.
            SetTerminated(sessionId);
            TransitionStatus(session, SessionStatus.Stopped, "stop");
            return;
        }

        try
        {
            // The grace window lets the process exit on its own before the PTY resorts to a forced
            // kill, which is reported through KilledForcibly below.
            await pty.StopAsync(grace, ct).ConfigureAwait(false);
            // Marked terminated right after the process stops, so hook events still in flight are
            // dropped instead of re-opening a status.
            SetTerminated(sessionId);

            // Snapshot the resume-pointer state for the
            // resume-failure rule below.
            var snapSpawned = session.SpawnedWithResume;
            var snapResumed = session.LastClaudeSessionId;

            if (pty.KilledForcibly)
            {
                session.LastError = "force-terminated after grace window";
                TransitionStatus(session, SessionStatus.Errored, "pty-exit");
                MaybeRaiseErroredFinishNotification(session);
            }
            else if (pty.ExitCode is { } exit && exit != 0)
            {
                session.LastError = $"process exited with code {exit}";
                // A non-zero exit with no turn observed since spawn
                // means the resume pointer could not be used; clear it.
                if (!session.TurnObservedSinceSpawn)
                {
                    MaybeClearResumePointerOnFailure(session, snapSpawned, snapResumed,
                        $"process exited with code {exit}");
                }
                TransitionStatus(session, SessionStatus.Errored, "pty-exit");
                MaybeRaiseErroredFinishNotification(session);
            }
            else
            {
                session.LastError = null;
                TransitionStatus(session, SessionStatus.Stopped, "pty-exit");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Stop failed for session {SessionId} ({Name}).", session.Id, session.Name);
            session.LastError = ex.Message;
            TransitionStatus(session, SessionStatus.Errored, "error");
        }
        finally
        {
            try { pty.Dispose(); }
            catch (Exception ex) { _logger.Error(ex, "Dispose of PTY session failed."); }
            // Cleared in finally, so the session never holds a disposed PTY, including after a
            // failed stop.
            session.PtySession = null;
        }
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var state = await _stateStore.LoadAsync(ct).ConfigureAwait(false);
        var loaded = state.Sessions.Select(MapToSession).ToArray();

        // Back-populate: for every loaded session with a resume pointer
        // whose JSONL is ALREADY on disk now but HasTurn=false, flip it so the
        // first respawn uses --resume. Purely additive, never clears, probe
        // failures default to false. Returns true iff any session was flipped.
        var backfilled = BackfillHasTurnFromDisk(loaded);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Load replaces the whole in-memory list, and SessionAdded fires for each loaded
            // session after the gate is released.
            _sessions.Clear();
            _sessions.AddRange(loaded);
        }
        finally { _gate.Release(); }

        foreach (var session in loaded)
        {
            Raise(SessionAdded, new SessionAddedEventArgs(session));
        }

        // Persist AFTER releasing _gate: PersistAsync re-acquires the same
        // SemaphoreSlim(1,1) internally, so calling it before the finally
        // above would deadlock. Only runs when something actually flipped
        // — no gratuitous writes on ordinary startups.
        if (backfilled)
        {
            await PersistAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For every loaded session, when
    /// <c>LastClaudeSessionHasTurn</c> is false but
    /// <c>LastClaudeSessionId</c> and <c>LastClaudeSessionCwd</c> are both
    /// non-null, probe <c>File.Exists(ClaudeProjectPath.JsonlPath(...))</c>.
    /// If the JSONL is on disk, flip HasTurn to true so the first respawn
    /// uses <c>--resume</c> instead of cold-starting. Purely additive: never
    /// clears, never modifies the id/cwd, and a File.Exists exception
    /// leaves HasTurn false.
    /// </summary>
    /// <returns>True iff at least one session's HasTurn was flipped.</returns>
    private bool BackfillHasTurnFromDisk(IReadOnlyList<Session> sessions)
    {
        var flipped = false;
        var claudeRoot = _claudeRootPathProvider();

        foreach (var session in sessions)
        {
            // Only sessions with a pointer that is not yet resumable are probed; the id and cwd
            // are never changed.
            if (session.LastClaudeSessionHasTurn) { continue; }
            if (string.IsNullOrEmpty(session.LastClaudeSessionId)) { continue; }
            if (string.IsNullOrEmpty(session.LastClaudeSessionCwd)) { continue; }

            var jsonlPath = ClaudeProjectPath.JsonlPath(
                claudeRoot,
                session.LastClaudeSessionCwd!,
                session.LastClaudeSessionId!);

            try
            {
                if (File.Exists(jsonlPath))
                {
                    session.LastClaudeSessionHasTurn = true;
                    flipped = true;
                    _logger.Information(
                        "Backfill: session {SessionId} ({Name}) HasTurn flipped to true "
                        + "(JSONL exists at {Jsonl})",
                        session.Id, session.Name, jsonlPath);
                }
            }
            catch (Exception ex)
            {
                // Disk probe failed — leave HasTurn as-is (false).
                _logger.Warning(ex,
                    "Backfill: File.Exists probe failed for session {SessionId} ({Name}) at {Jsonl}; leaving HasTurn=false",
                    session.Id, session.Name, jsonlPath);
            }
        }

        return flipped;
    }

    public async Task PersistAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        GardaBex.Persistence.Models.BoardState state;
        try
        {
            state = new GardaBex.Persistence.Models.BoardState
            {
                Sessions = _sessions.Select(MapToPersisted).ToArray()
            };
        }
        finally { _gate.Release(); }

        // The clock value is read but not used.
        _ = _clock.UtcNow;
        await _stateStore.SaveAsync(state, ct).ConfigureAwait(false);
    }

    public async Task UpdateBoardPositionAsync(
        Guid sessionId, BoardPosition position, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = _sessions.FirstOrDefault(s => s.Id == sessionId);
            if (session is not null)
            {
                session.BoardPosition = position;
            }
        }
        finally { _gate.Release(); }
    }

    public async Task SetSlotNumberAsync(Guid sessionId, int? slotNumber, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = _sessions.FirstOrDefault(s => s.Id == sessionId);
            if (session is not null)
            {
                session.SlotNumber = slotNumber;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sets the per-session terminal colours and font settings; any subset
    /// may be null. The caller persists via <see cref="PersistAsync"/>.
    /// </summary>
    public async Task SetTerminalAppearanceAsync(
        Guid sessionId, string? foreground, string? background,
        string? fontFamily, int? fontSize, double? lineHeight, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = _sessions.FirstOrDefault(s => s.Id == sessionId);
            if (session is not null)
            {
                session.TerminalForeground = foreground;
                session.TerminalBackground = background;
                session.TerminalFontFamily = fontFamily;
                session.TerminalFontSize = fontSize;
                session.TerminalLineHeight = lineHeight;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Renames a session: trim, reject empty/whitespace, update the
    /// in-memory model, fire <see cref="SessionRenamed"/>, and persist. A no-op
    /// (no event, no persist) when the session is unknown or the trimmed name
    /// equals the current name — keeps slot/working-dir derivations from
    /// churning for unchanged values.
    /// </summary>
    public async Task RenameAsync(Guid sessionId, string newName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(newName);
        var trimmed = newName.Trim();
        if (trimmed.Length == 0)
        {
            return;
        }

        Session? session = null;
        string? oldName = null;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var existing = _sessions.FirstOrDefault(s => s.Id == sessionId);
            if (existing is null || string.Equals(existing.Name, trimmed, StringComparison.Ordinal))
            {
                return;
            }

            oldName = existing.Name;
            existing.Name = trimmed;
            session = existing;
        }
        finally
        {
            _gate.Release();
        }

        if (session is not null && oldName is not null)
        {
            Raise(SessionRenamed, new SessionRenamedEventArgs(session, oldName, trimmed));
            await PersistAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reorders the in-memory <c>_sessions</c> list to match the given id
    /// sequence. Unknown ids are skipped; sessions missing from the sequence
    /// are appended in their current relative order so nothing is silently
    /// dropped. Does not fire a per-item event: the VM already applied the
    /// reorder to its own collection; this only brings Core in line and
    /// persists the new order. Master-list reordering.
    /// </summary>
    public async Task ReorderAsync(IReadOnlyList<Guid> orderedIds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var byId = _sessions.ToDictionary(s => s.Id);
            var seen = new HashSet<Guid>();
            var reordered = new List<Session>(_sessions.Count);

            foreach (var id in orderedIds)
            {
                // seen.Add drops a duplicate id in orderedIds after its first occurrence.
                if (byId.TryGetValue(id, out var session) && seen.Add(id))
                {
                    reordered.Add(session);
                }
            }

            // Sessions not named in orderedIds keep their relative order at the end, so the count
            // is unchanged.
            foreach (var session in _sessions)
            {
                if (seen.Add(session.Id))
                {
                    reordered.Add(session);
                }
            }

            _sessions.Clear();
            _sessions.AddRange(reordered);
        }
        finally
        {
            _gate.Release();
        }

        await PersistAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Change a session's binding. The caller picks the case; SessionManager
    /// stops the PTY, fires the git command, spawns on success. On failure the
    /// session lands in Stopped with a friendly toast.
    /// </summary>
    public async Task RebindAsync(
        Guid sessionId,
        BindingChange change,
        CancellationToken ct = default)
    {
        if (_gitService is null)
        {
            _logger.Error("RebindAsync: IGitService was not provided; RebindAsync cannot operate. Pass gitService to the SessionManager constructor.");
            return;
        }

        var session = await FindAsync(sessionId, ct).ConfigureAwait(false);
        if (session is null)
        {
            _logger.Warning("RebindAsync: session {Id} not found", sessionId);
            return;
        }

        // Status gating: a SwitchBranch is always allowed; other changes are
        // rejected while the session is Stopped or Starting.
        if (change is not SwitchBranch
            && session.Status is (SessionStatus.Stopped or SessionStatus.Starting))
        {
            _logger.Warning(
                "RebindAsync: session {Id} status is {Status}; rebind rejected",
                sessionId, session.Status);
            return;
        }

        // Re-entrancy guard: returns early with no events on a concurrent
        // invocation for the same session.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        var alreadyInFlight = false;
        try
        {
            // HashSet.Add returns false when the id is already present. Rebind and restart share
            // this set, so neither can interleave with the other for the same session.
            alreadyInFlight = !_rebindInFlight.Add(sessionId);
        }
        finally
        {
            _gate.Release();
        }
        if (alreadyInFlight)
        {
            _logger.Debug("RebindAsync: session {Id} rebind already in flight; ignoring", sessionId);
            return;
        }

        SetRebindInFlight(session, true);

        try
        {
            // Pure checkout-only fast path (no PTY stop): just run git and return.
            if (change is SwitchBranch sb)
            {
                var wt = EffectiveCwd(session);

                // Any strategy other than Stash or BringWithMe uses a plain checkout.
                var checkoutResult = sb.Strategy switch
                {
                    DirtyStrategy.Stash
                        => await _gitService.StashAndCheckoutBranchAsync(wt, sb.Branch, ct).ConfigureAwait(false),
                    DirtyStrategy.BringWithMe
                        => await _gitService.CheckoutBranchMergeAsync(wt, sb.Branch, ct).ConfigureAwait(false),
                    _   => await _gitService.CheckoutBranchAsync(wt, sb.Branch, ct).ConfigureAwait(false),
                };
                if (checkoutResult.ExitCode != 0)
                {
                    _toastService.ShowError(
                        $"Can't switch to {sb.Branch}",
                        Git.GitCheckoutFailure.Explain(sb.Branch, checkoutResult.StdErr));
                    return;
                }
                // Session.Branch is NOT touched here: the HEAD watcher owns
                // it (a rebind that moved HEAD was written to HEAD by git).
                _toastService.ShowSuccess("Branch switched", DescribeChange(change));
                return;
            }

            // FS-mutation path (worktree switch/create, cwd change): stop the
            // PTY, git, respawn.
            DisposeHeadWatcher(sessionId);

            var oldCorrelatorStr = session.Correlator.ToString();

            // Snapshot the pre-stop cwd and resume pointer so a working-
            // directory change can carry the conversation across.
            var preStopEffectiveCwd = EffectiveCwd(session);
            var snapSessionId = session.LastClaudeSessionId;
            var snapSessionCwd = session.LastClaudeSessionCwd;
            var snapHasTurn = session.LastClaudeSessionHasTurn;

            await StopAsync(sessionId, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            // The old correlator's pipe and settings directory are removed before SpawnAsync
            // creates a new correlator.
            await TearDownHookChannelAsync(sessionId, oldCorrelatorStr, ct).ConfigureAwait(false);

            var gitResult = change switch
            {
                SwitchWorktree sw => new Git.GitResult(0, "", ""),
                CreateAndSwitchWorktree cw =>
                    await _gitService.AddWorktreeAsync(
                        await GetMainRepoPathFor(session, ct).ConfigureAwait(false),
                        cw.NewPath, cw.Branch, createBranch: true, ct: ct).ConfigureAwait(false),
                ChangeWorkingDirectory cd => new Git.GitResult(0, "", ""),
                _ => throw new InvalidOperationException("Unknown BindingChange case: " + change.GetType().Name),
            };

            // git failed → transition to Stopped with toast; do NOT respawn.
            if (gitResult.ExitCode != 0)
            {
                var label = change switch
                {
                    SwitchWorktree sw => "switch worktree",
                    CreateAndSwitchWorktree cw => $"worktree add {cw.NewPath} {cw.Branch}",
                    ChangeWorkingDirectory => "change working directory",
                    _ => "(unknown)",
                };
                session.LastError = $"git {label} failed: {gitResult.StdErr}";
                // A failed git step ends in Stopped, not Errored, and no respawn happens;
                // LastError and the toast carry the stderr.
                TransitionStatus(session, SessionStatus.Stopped, "rebind");
                _toastService.ShowError($"git {label} failed", gitResult.StdErr);
                await PersistAsync(ct).ConfigureAwait(false);
                return;
            }

            // Git succeeded: update model, then respawn.
            switch (change)
            {
                case SwitchWorktree sw:
                    // The literal "main" means the main checkout, so no worktree path is kept.
                    session.WorktreePath = sw.WorktreePath == "main" ? null : sw.WorktreePath;
                    break;
                case CreateAndSwitchWorktree cw:
                    session.WorktreePath = cw.NewPath;
                    break;
                case ChangeWorkingDirectory cd:
                    session.WorkingDirectory = cd.Path;
                    // A plain cwd change always leaves any worktree binding, so EffectiveCwd
                    // returns the new directory.
                    session.WorktreePath = null;
                    // THE PATH-CHANGING-REBIND RULE: the
                    // rehomed session is the SAME conversation — ONE JSONL,
                    // relocated under the Claude projects root so an
                    // immediate respawn stays resumable.
                    TryPreserveClaudeSessionForRehome(
                        session,
                        preStopSessionId: snapSessionId,
                        preStopSessionCwd: snapSessionCwd,
                        preStopHasTurn: snapHasTurn,
                        oldEffectiveCwd: preStopEffectiveCwd,
                        newCwd: cd.Path);
                    break;
            }

            // BuildPtyOptions only supplies defaults. SpawnAsync recomputes the command line, and
            // with it the resume, model and effort flags, from the updated session.
            await SpawnAsync(sessionId, BuildPtyOptions(session), ct).ConfigureAwait(false);
            await PersistAsync(ct).ConfigureAwait(false);
            _toastService.ShowSuccess("Rebind succeeded", DescribeChange(change));

        }
        catch (Exception ex)
        {
            // An unexpected exception must never leave the session stranded in a
            // transient state. Settle it at Errored and surface the failure.
            _logger.Error(ex, "RebindAsync: unexpected exception for session {Id}", sessionId);
            session.LastError = ex.Message;
            TransitionStatus(session, SessionStatus.Errored, "rebind");
            _toastService.ShowError("Rebind failed", ex.Message);
            try { await PersistAsync(ct).ConfigureAwait(false); } catch { /* best-effort */ }
        }
        finally
        {
            // Runs on every exit path. CancellationToken.None so the gate
            // releases even when ct already fired — the slot would otherwise
            // stay in _rebindInFlight forever and the next rebind/restart for
            // this session would silently noop-bail at the entry guard.
            await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try { _rebindInFlight.Remove(sessionId); }
            finally { _gate.Release(); }
            SetRebindInFlight(session, false);
        }
    }

    /// <summary>
    /// Stop and relaunch claude.exe without changing any git state.
    /// Same-cwd relaunch: the conversation continues (the resume flag)
    /// while everything launch-time is recomputed from the current session
    /// flags (e.g. skip-permissions). Re-entrancy is guarded exactly like
    /// rebind — a restart and a rebind for the same session cannot interleave.
    /// </summary>
    public virtual async Task RestartAsync(Guid sessionId, CancellationToken ct = default)
    {
        var session = await FindAsync(sessionId, ct).ConfigureAwait(false);
        if (session is null) { return; }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        var alreadyInFlight = false;
        // Shares _rebindInFlight with RebindAsync.
        try { alreadyInFlight = !_rebindInFlight.Add(sessionId); }
        finally { _gate.Release(); }
        if (alreadyInFlight)
        {
            _logger.Debug("RestartAsync: session {Id} restart/rebind already in flight; ignoring", sessionId);
            return;
        }

        SetRebindInFlight(session, true);

        try
        {
            var oldCorrelatorStr = session.Correlator.ToString();
            await StopAsync(sessionId, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            await TearDownHookChannelAsync(sessionId, oldCorrelatorStr, ct).ConfigureAwait(false);

            await SpawnAsync(sessionId, BuildPtyOptions(session), ct).ConfigureAwait(false);
            await PersistAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RestartAsync: unexpected exception for session {Id}", sessionId);
            session.LastError = ex.Message;
            TransitionStatus(session, SessionStatus.Errored, "error");
            try { await PersistAsync(ct).ConfigureAwait(false); } catch { /* best-effort */ }
        }
        finally
        {
            await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try { _rebindInFlight.Remove(sessionId); }
            finally { _gate.Release(); }
            SetRebindInFlight(session, false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second DisposeAsync call returns immediately.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _heartbeatCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Defensive: swallow if already disposed.
        }

        if (_heartbeatTask is not null)
        {
            try
            {
                // The heartbeat loop is awaited before the timer and token source are disposed, so
                // it never touches disposed objects.
                await _heartbeatTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected: cancellation propagates out of WaitForNextTickAsync.
            }
        }

        _heartbeatTimer.Dispose();
        _heartbeatCts.Dispose();
    }

    private async Task RunHeartbeatAsync(CancellationToken ct)
    {
        try
        {
            // The loop ends when DisposeAsync cancels the token. Unexpected errors stop the
            // heartbeat and are logged, without being rethrown.
            while (await _heartbeatTimer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                DoHeartbeatTick();
            }
        }
        catch (OperationCanceledException)
        {
            // expected during DisposeAsync
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Heartbeat loop exited with an exception.");
        }
    }

    private void DoHeartbeatTick()
    {
        _gate.Wait();
        Session[] snapshot;
        try
        {
            // Log sessions Core still reports as busy: Working itself, OR a
            // non-zero background-task count. The latter is the only way to
            // see a session whose claude turn finished while background
            // subagents are still running.
            snapshot = _sessions.Where(s => s.Status == SessionStatus.Working || s.BackgroundTaskCount > 0).ToArray();
        }
        finally
        {
            _gate.Release();
        }

        if (snapshot.Length == 0)
        {
            return;
        }

        var now = _clock.UtcNow;

        foreach (var session in snapshot)
        {
            // Sessions with no busy-entry timestamp report 0 seconds.
            var inBusyFor = _workingEnteredAt.TryGetValue(session.Id, out var entered)
                ? (long)(now - entered).TotalSeconds
                : 0L;

            var lastHook = _lastHookEvent.TryGetValue(session.Id, out var lastEvent)
                ? $"{lastEvent.Event}@{lastEvent.At:O}"
                : "none";

            _logger.Information(
                "Stuck-check sessionId={SessionId} name={Name} status={Status} backgroundTasks={BackgroundTasks} inBusyFor={InBusyFor} lastHookEvent={LastHookEvent}",
                session.Id,
                session.Name,
                session.Status,
                session.BackgroundTaskCount,
                inBusyFor,
                lastHook);
        }
    }

    internal void DoHeartbeatTickForTest()
    {
        DoHeartbeatTick();
    }

    private bool ShouldAppendEffortFlag(string? model, string effort)
    {
        if (string.IsNullOrEmpty(effort)) { return false; }

        var probe = _modelPickerProbe?.CurrentResult;
        // An unavailable or failed probe cannot rule support out, so the flag is sent; only an
        // explicit false suppresses it.
        if (probe is null || !probe.Succeeded) { return true; }

        var supportsEffort = probe.TryGetSupportsEffort(model);
        // A null result (model unknown to the probe) also counts as supported.
        return supportsEffort != false;
    }

    private static string QuoteIfHasSpace(string value)
    {
        // Values containing no space, tab or quote are returned as is. Otherwise quotes are
        // backslash-escaped and the value is wrapped in quotes. A trailing backslash is doubled so
        // it cannot escape the closing quote. Example: `C:\my dir\` becomes `"C:\my dir\\"`.
        if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
        {
            return value;
        }

        var escaped = value.Replace("\"", "\\\"");
        if (escaped.EndsWith('\\'))
        {
            escaped += "\\";
        }
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// The cwd claude.exe actually runs inside: <c>session.WorktreePath</c>
    /// when one is set, unless <c>session.WorkingDirectory</c> lies inside
    /// (or equals) it, in which case the working directory is used.
    /// </summary>
    internal static string EffectiveCwd(Session s)
    {
        if (s.WorktreePath is null)
        {
            return s.WorkingDirectory;
        }

        if (string.IsNullOrEmpty(s.WorkingDirectory))
        {
            return s.WorktreePath;
        }

        // A working directory outside the worktree is ignored in favour of the worktree. Example:
        // worktree `D:\wt\a` with working directory `D:\wt\a\src` gives `D:\wt\a\src`, while
        // `D:\repo` gives `D:\wt\a`.
        if (!IsInsideOrEqual(s.WorkingDirectory, s.WorktreePath))
        {
            return s.WorktreePath;
        }

        return s.WorkingDirectory;
    }

    private static bool IsInsideOrEqual(string candidate, string root)
    {
        try
        {
            // Full paths with trailing separators trimmed, compared case-insensitively. Example:
            // `D:\x\` equals `d:\X`. The separator appended to the root stops `D:\xy` counting as
            // inside `D:\x`.
            var normalizedCandidate = Path.GetFullPath(candidate).TrimEnd('\\', '/');
            var normalizedRoot = Path.GetFullPath(root).TrimEnd('\\', '/');
            
            return string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase)
                || normalizedCandidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || normalizedCandidate.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that cannot be normalised counts as outside, so EffectiveCwd falls back to
            // the worktree.
            return false;
        }
    }

    private async Task<string> GetMainRepoPathFor(Session s, CancellationToken ct)
    {
        // Return the main repo of the session's CURRENT checkout, not the
        // original WorkingDirectory. AddWorktreeAsync rejects a path already
        // registered as a worktree (error 128), so using the original repo
        // root left the registry stale.
        return await _gitService!.GetMainRepoPathAsync(EffectiveCwd(s), ct).ConfigureAwait(false);
    }

    private void SetRebindInFlight(Session session, bool value)
    {
        if (session.RebindInFlight == value)
        {
            return;
        }
        session.RebindInFlight = value;
        Raise(SessionRebindInFlightChanged, new SessionRebindInFlightChangedEventArgs(session, value));
    }

    /// <summary>
    /// THE PATH-CHANGING-REBIND RULE.
    /// Relocate the Claude session JSONL this session was writing under
    /// <paramref name="oldEffectiveCwd"/> to the path <c>claude -r &lt;id&gt;</c>
    /// computes from <paramref name="newCwd"/>, and re-point the session at the new cwd,
    /// so the immediate respawn resumes the SAME conversation.
    /// Failure ⇒ log + fall through: the old cold-start behavior, never worse.
    /// </summary>
    private void TryPreserveClaudeSessionForRehome(
        Session session,
        string? preStopSessionId,
        string? preStopSessionCwd,
        bool preStopHasTurn,
        string oldEffectiveCwd,
        string newCwd)
    {
        // Without a conversation id there is no JSONL to relocate.
        if (string.IsNullOrEmpty(preStopSessionId)) { return; } // cold start / failed-spawn pointer — nothing to move.

        // Only move a key whose cwd matches the old effective cwd.
        if (!string.Equals(preStopSessionCwd, oldEffectiveCwd, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Information(
                "TryPreserveClaudeSessionForRehome: skipping JSONL move for session {SessionId}: "
                + "LastClaudeSessionCwd={LastCwd} does not match old effective cwd={OldCwd}.",
                session.Id, preStopSessionCwd, oldEffectiveCwd);
            return;
        }

        if (string.Equals(oldEffectiveCwd, newCwd, StringComparison.OrdinalIgnoreCase)) { return; } // defensive: not a path change.

        var claudeRoot = _claudeRootPathProvider();
        var oldJsonl = ClaudeProjectPath.JsonlPath(claudeRoot, oldEffectiveCwd, preStopSessionId);
        var newJsonl = ClaudeProjectPath.JsonlPath(claudeRoot, newCwd, preStopSessionId);

        try
        {
            if (!File.Exists(oldJsonl))
            {
                // If the file isn't where we computed it, NEVER invent or
                // copy one — fall through to cold start.
                _logger.Information(
                    "TryPreserveClaudeSessionForRehome: source JSONL not found at {Src}; respawn will cold-start.",
                    oldJsonl);
                return;
            }
            var newDir = Path.GetDirectoryName(newJsonl);
            if (!string.IsNullOrEmpty(newDir))
            {
                Directory.CreateDirectory(newDir);
            }
            // overwrite:false: an existing file at the target path is never replaced. The move
            // throws instead, and the respawn cold-starts.
            File.Move(oldJsonl, newJsonl, overwrite: false);
            // The pointer is updated only after a successful move, so a failed move leaves the old
            // pointer, which no longer matches the new cwd and therefore does not resume.
            session.LastClaudeSessionId = preStopSessionId; // unchanged — same conversation.
            session.LastClaudeSessionCwd = newCwd;
            session.LastClaudeSessionHasTurn = preStopHasTurn;
            _logger.Information(
                "TryPreserveClaudeSessionForRehome: moved Claude session JSONL session={SessionId} {Src} -> {Dst}",
                preStopSessionId, oldJsonl, newJsonl);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex,
                "TryPreserveClaudeSessionForRehome: failed to move JSONL session={SessionId} {Src} -> {Dst}; respawn will cold-start.",
                preStopSessionId, oldJsonl, newJsonl);
        }
    }

    internal static GardaBex.ConPty.PtySpawnOptions BuildPtyOptions(Session s)
    {
        // Only a base for respawn. SpawnAsync replaces the command line and recomputes the
        // environment.
        return new GardaBex.ConPty.PtySpawnOptions
        {
            CommandLine = s.SkipPermissions ? "claude.exe --dangerously-skip-permissions" : "claude.exe",
            WorkingDirectory = EffectiveCwd(s),
            Environment = BuildChildEnvironment(),
        };
    }

    private static Dictionary<string, string> BuildChildEnvironment()
    {
        // Case-insensitive keys, so the overrides below replace an inherited variable whatever its
        // casing. Non-string entries are skipped.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            if (entry.Key is string key && entry.Value is string value)
            {
                dict[key] = value;
            }
        }
        dict["TERM"] = "xterm-256color";
        // Always-on for agent PTYs: makes the claude CLI repaint the full
        // screen instead of replaying frame history. Paints only; no effect
        // on keystrokes.
        dict["CLAUDE_CODE_ALT_SCREEN_FULL_REPAINT"] = "1";
        return dict;
    }

    private static string DescribeChange(BindingChange change) => change switch
    {
        SwitchBranch { Strategy: DirtyStrategy.Stash } sb => $"Switched to branch '{sb.Branch}'. Your changes were stashed as \"ixberix: switch to {sb.Branch}\" — restore them with 'git stash pop'.",
        SwitchBranch { Strategy: DirtyStrategy.BringWithMe } sb => $"Switched to branch '{sb.Branch}' and carried your changes across. Check for conflict markers if the same lines changed on both branches.",
        SwitchBranch sb => $"Switched to branch '{sb.Branch}'",
        SwitchWorktree sw => $"Switched to worktree '{sw.WorktreePath}'",
        CreateAndSwitchWorktree cw => $"Created worktree '{cw.NewPath}' on branch '{cw.Branch}'",
        ChangeWorkingDirectory cd => $"Changed working directory to '{cd.Path}'",
        _ => "Binding changed",
    };

    private async Task TearDownHookChannelAsync(Guid sessionId, string correlatorStr, CancellationToken ct)
    {
        GardaBex.Core.HookChannel.HookChannelServer? server = null;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _pipeServers.TryGetValue(sessionId, out server);
            // Removed under the gate, so a second teardown finds nothing and does not dispose
            // twice.
            _pipeServers.Remove(sessionId);
        }
        finally
        {
            _gate.Release();
        }

        if (server is not null)
        {
            // The server is disposed before its directory is deleted. A failed delete is only
            // logged, and the session directory under _sessionsRoot is left behind.
            await server.DisposeAsync().ConfigureAwait(false);

            // Delete sessions/<correlatorStr>/ subdirectory (not the root)
            var sessionDir = Path.Combine(_sessionsRoot, correlatorStr);
            try
            {
                if (Directory.Exists(sessionDir))
                {
                    Directory.Delete(sessionDir, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "TearDownHookChannelAsync: could not delete session directory {Dir}", sessionDir);
            }
        }
    }

    private void OnHookEvent(Guid sessionId, GardaBex.HookHelper.HookEvent evt)
    {
        // Logging and mapping use only the event, so they run before the gate is taken.
        _hookEventRouter.LogEvent(evt);

        var mapped = _hookEventRouter.MapToStatus(evt);

        // Synchronous wait: hook callbacks run outside any async context. Everything that touches
        // the shared gate and ledger dictionaries happens inside this block.
        _gate.Wait();
        Session? session;
        bool terminated;
        var oldBg = 0;
        var newBg = 0;
        try
        {
            session = _sessions.FirstOrDefault(s => s.Id == sessionId);
            terminated = _terminated.Contains(sessionId);
            if (session is not null && !terminated)
            {
                _lastHookEvent[session.Id] = (evt.Event, _clock.UtcNow);
                // The permission gate can replace the router's mapping. A PreToolUse or
                // PostToolUse that closes one grant while a sibling grant is still open resolves
                // to WaitingForPermission instead of the event's own status. Gate mutations happen
                // here under _gate, whatever status is returned.
                mapped = ApplyPermissionGates(session.Id, evt, mapped);
                // Read the old count before UpdateBackgroundTasks mutates the ledger. The old and
                // new counts are compared below to decide whether SessionBackgroundWorkChanged
                // fires.
                oldBg = session.BackgroundTaskCount;
                newBg = UpdateBackgroundTasks(session.Id, evt);
            }
        }
        finally
        {
            _gate.Release();
        }

        if (session is null || terminated)
        {
            return;
        }

        // Any hook event confirms the spawned claude actually started on this
        // cwd since spawn.
        session.TurnObservedSinceSpawn = true;

        // Capture the claude conversation pointer before the
        // status flip we may emit downstream.
        TryCaptureClaudeSessionPointer(session, evt);

        // Capture the permission-mode label.
        TryUpdatePermissionMode(session, evt);

        // Model + effort — capture current values.
        TryUpdateModel(session, evt);
        TryUpdateEffort(session, evt);

        // Status enum. TransitionStatus is the single
        // firing point for SessionStatusChanged and the per-session edge
        // detector.
        var busyBefore = session.Status == SessionStatus.Working || oldBg > 0;
        var statusBefore = session.Status;
        // Snapshot the busy-entry timestamp BEFORE TransitionStatus so the
        // finish notification can measure how long the session was busy.
        DateTime? busyEnteredAt = _workingEnteredAt.TryGetValue(session.Id, out var enteredAt)
            ? enteredAt
            : null;

        if (mapped is { } next)
        {
            TransitionStatus(session, next, $"hook({evt.Event})");
        }

        // The card's SubagentsBadge drives off the
        // background-task counter (BackgroundTaskCount).
        if (newBg != oldBg)
        {
            // Recomputed after the status transition above. SyncBusyTimestamp then compares
            // against the status this hook already applied, not the status before the hook.
            var busyBeforeBg = session.Status == SessionStatus.Working || oldBg > 0;
            session.BackgroundTaskCount = newBg;
            SyncBusyTimestamp(session, busyBeforeBg);
            _logger.Information(
                "Background tasks {Verb} sessionId={SessionId} name={Name} count={Count} trigger=hook({Event})",
                newBg > oldBg ? "opened" : "closed",
                session.Id,
                session.Name,
                newBg,
                evt.Event);
            Raise(
                SessionBackgroundWorkChanged,
                new SessionBackgroundWorkChangedEventArgs(session, oldBg, newBg));
        }

        if (mapped is not null)
        {
            var busyAfter = session.Status == SessionStatus.Working || session.BackgroundTaskCount > 0;
            MaybeRaiseFinishNotification(
                session, evt, statusBefore, mapped.Value, busyBefore, busyAfter, busyEnteredAt);
        }

        // Raise the dedicated context-clear event so the header stays quiet
        // while the VM can arm one post-clear branch check.
        if (GardaBex.Core.HookChannel.HookEventRouter.IsSoftEndReason(evt))
        {
            var softEndReason = evt.Payload.TryGetProperty("reason", out var sreason)
                && sreason.ValueKind == JsonValueKind.String
                    ? sreason.GetString() ?? string.Empty
                    : string.Empty;
            Raise(SessionContextCleared, new SessionContextClearedEventArgs(session, softEndReason));
        }
    }

    /// <summary>Permission-grant gate.
    /// A PermissionRequest opens a grant keyed on its
    /// <c>tool_use_id</c>; a PostToolUse or PreToolUse closes exactly that
    /// grant. While a sibling grant is still open those events resolve to
    /// WaitingForPermission. An idle-prompt Notification or a turn end clears
    /// the gate. Requests without a <c>tool_use_id</c> fall back to
    /// <see cref="UncorrelatedCount"/>.
    /// </summary>
    private sealed class GateState
    {
        /// <summary>tool_use_ids whose grant has opened but whose decision
        /// has not yet landed.</summary>
        public HashSet<string> Keyed { get; } = new(StringComparer.Ordinal);

        /// <summary>Count of gate-opening requests that carried no
        /// correlating id. Non-zero holds the gate open exactly as one open
        /// keyed entry does.</summary>
        public int UncorrelatedCount { get; set; }

        /// <summary>
        /// Either a keyed or an uncorrelated grant keeps the gate open.
        /// </summary>
        public bool IsOpen => Keyed.Count > 0 || UncorrelatedCount > 0;
    }

    /// <summary>
    /// Per-session open background-task ledger: keyed by agent
    /// id where one is known, otherwise counted.
    /// </summary>
    private sealed class BackgroundTaskState
    {
        public HashSet<string> Keyed { get; } = new(StringComparer.Ordinal);
        public int UncorrelatedCount { get; set; }
        public bool IsOpen => Keyed.Count > 0 || UncorrelatedCount > 0;

        /// <summary>Total open background work for the UI.</summary>
        public int Count => Keyed.Count + UncorrelatedCount;

        /// <summary>Closes one open task, uncorrelated ones first.</summary>
        public void RemoveOne()
        {
            // Uncorrelated tasks close first because they carry no key any later event could
            // target. Keyed entries stay available for a matching SubagentStop.
            if (UncorrelatedCount > 0) { UncorrelatedCount--; return; }
            // With no id to match, the choice of which keyed entry to drop is arbitrary.
            if (Keyed.Count > 0) { Keyed.Remove(Keyed.First()); }
        }
    }

    /// <summary>
    /// Apply the permission-grant gating rules to one
    /// hook event, returning the status to apply: the event's own mapping, or
    /// <see cref="SessionStatus.WaitingForPermission"/> while a sibling grant
    /// is still open. Gate mutations persist regardless of the result.
    /// </summary>
    private SessionStatus? ApplyPermissionGates(Guid sessionId, GardaBex.HookHelper.HookEvent evt, SessionStatus? mapped)
    {
        switch (evt.Event)
        {
            case HookEventKind.PermissionRequest:
                // Grants accumulate. Duplicate ids collapse in the set, while id-less requests
                // each add one to the uncorrelated count.
                var gate = _permissionGates.GetOrAdd(sessionId, _ => new GateState());
                var toolUseId = HookEventRouter.TryGetToolUseId(evt);
                if (toolUseId is not null)
                {
                    gate.Keyed.Add(toolUseId);
                }
                else
                {
                    gate.UncorrelatedCount++;
                }
                return mapped;

            case HookEventKind.PostToolUse:
            case HookEventKind.PreToolUse:
                if (_permissionGates.TryGetValue(sessionId, out var closing) && closing.IsOpen)
                {
                    // Close exactly the invocation this event reports —
                    // siblings opened by other requests remain.
                    if (HookEventRouter.TryGetOriginAgentId(evt) is null)
                    {
                        var pairing = HookEventRouter.TryGetToolUseId(evt);
                        // A close whose tool_use_id matches no keyed grant releases one
                        // uncorrelated grant instead. Without this, a request that arrived without
                        // an id could never be closed.
                        if (pairing is null || !closing.Keyed.Remove(pairing))
                        {
                            // Keyless close releases one uncorrelated grant.
                            if (closing.UncorrelatedCount > 0) closing.UncorrelatedCount--;
                        }
                    }

                    // Any grant still open keeps the session at WaitingForPermission. Example:
                    // with grants {t1,t2}, PostToolUse for t1 leaves {t2}, so the status stays
                    // WaitingForPermission.
                    if (closing.IsOpen)
                    {
                        // Siblings still in flight: keep WaitingForPermission
                        // instead of falling through to Working.
                        return SessionStatus.WaitingForPermission;
                    }
                }
                return mapped;

            // An idle prompt or a turn end means claude is back at its prompt. The whole gate is
            // discarded, including grants that never received a closing event.
            case HookEventKind.Notification when HookEventRouter.IsIdlePromptNotification(evt):
            case HookEventKind.Stop:
                // The session is back at its prompt: no permission window
                // can still be open.
                _permissionGates.TryRemove(sessionId, out _);
                return mapped;

            default:
                return mapped;
        }
    }

    /// <summary>
    /// Update the per-session background-task ledger from one hook event and
    /// return the new open count. SessionEnd clears it; an event carrying a
    /// <c>background_tasks_snapshot</c> reconciles the ledger to
    /// that snapshot minus the stopping subagent's own id; a background agent
    /// launch opens a task; SubagentStop or an unkeyed close closes one.
    /// </summary>
    private int UpdateBackgroundTasks(Guid sessionId, GardaBex.HookHelper.HookEvent evt)
    {
        if (evt.Event == HookEventKind.SessionEnd)
        {
            _backgroundTasks.TryRemove(sessionId, out _);
            return 0;
        }

        var snapshot = HookEventRouter.TryGetBackgroundTasksSnapshot(evt);
        if (snapshot is not null)
        {
            // A SubagentStop snapshot can still list the stopping agent itself. Excluding its own
            // id keeps the count from staying one too high after the last agent finishes. Example:
            // snapshot [a,b] with self = b gives live = {a} and a count of 1.
            var selfId = HookEventRouter.TryGetSubagentStopAgentId(evt);
            var live = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in snapshot)
            {
                if (selfId is null || !string.Equals(id, selfId, StringComparison.Ordinal))
                {
                    live.Add(id);
                }
            }

            _logger.Information(
                "Background snapshot reconciled sessionId={SessionId} event={Event} snapshotCount={SnapshotCount} self={SelfId} live={Live}",
                sessionId,
                evt.Event,
                snapshot.Count,
                selfId ?? "-",
                live.Count == 0 ? "[]" : "[" + string.Join(",", live) + "]");

            // An empty live set drops the ledger entry entirely, so the return value and the badge
            // read 0.
            if (live.Count == 0)
            {
                _backgroundTasks.TryRemove(sessionId, out _);
                return 0;
            }

            var state = _backgroundTasks.GetOrAdd(sessionId, _ => new BackgroundTaskState());
            // A snapshot is authoritative. Keyed ids and uncorrelated counts from earlier launches
            // are replaced outright, not merged.
            state.Keyed.Clear();
            state.UncorrelatedCount = 0;
            foreach (var id in live)
            {
                state.Keyed.Add(id);
            }

            _backgroundEverOpened.Add(sessionId);
            return state.Count;
        }

        // Only a PreToolUse can open a background task. The foreground check below is kept
        // separate and only feeds the schema-drift diagnostic.
        var isBackgroundLaunch = evt.Event == HookEventKind.PreToolUse
            && HookEventRouter.IsBackgroundAgentLaunch(evt);

        if (HookEventRouter.IsForegroundAgentLaunch(evt))
        {
            _foregroundAgentLaunchSeen.Add(sessionId);
        }
        else if (evt.Event == HookEventKind.PreToolUse && !isBackgroundLaunch)
        {
            RecordUnrecognisedToolName(sessionId, evt);
        }

        if (isBackgroundLaunch)
        {
            var state = _backgroundTasks.GetOrAdd(sessionId, _ => new BackgroundTaskState());
            // Prefer the spawned agent id so a later SubagentStop can close this exact entry. Fall
            // back to the tool_use_id, and then to an uncorrelated count when neither is present.
            var agentId = HookEventRouter.TryGetSpawnedAgentId(evt) ?? HookEventRouter.TryGetToolUseId(evt);
            if (agentId is not null)
            {
                state.Keyed.Add(agentId);
            }
            else
            {
                state.UncorrelatedCount++;
            }

            _backgroundEverOpened.Add(sessionId);
        }
        else if (evt.Event == HookEventKind.SubagentStop)
        {
            var id = HookEventRouter.TryGetSubagentStopAgentId(evt);
            if (id is not null
                && _backgroundTasks.TryGetValue(sessionId, out var state)
                && state.Keyed.Remove(id))
            {
                // Drop the ledger entry once it empties, so IsOpen-false entries never linger.
                if (_backgroundTasks.TryGetValue(sessionId, out var s) && !s.IsOpen)
                {
                    _backgroundTasks.TryRemove(sessionId, out _);
                }
            }
            else if (!_backgroundEverOpened.Contains(sessionId))
            {
                MaybeWarnSchemaDrift(sessionId);
            }
        }
        else if (HookEventRouter.IsUnkeyedBackgroundClose(evt))
        {
            if (_backgroundTasks.TryGetValue(sessionId, out var state) && state.IsOpen)
            {
                state.RemoveOne();
                if (!state.IsOpen)
                {
                    _backgroundTasks.TryRemove(sessionId, out _);
                }
            }
        }

        // The count returned here becomes Session.BackgroundTaskCount in OnHookEvent. A missing
        // entry means 0.
        return _backgroundTasks.TryGetValue(sessionId, out var now) ? now.Count : 0;
    }

    private void RecordUnrecognisedToolName(Guid sessionId, GardaBex.HookHelper.HookEvent evt)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object) { return; }
        if (!evt.Payload.TryGetProperty("tool_name", out var toolNameEl)) { return; }
        if (toolNameEl.ValueKind != JsonValueKind.String) { return; }

        var toolName = toolNameEl.GetString();
        if (string.IsNullOrEmpty(toolName)) { return; }
        if (OrdinaryToolAllowlist.Contains(toolName)) { return; }

        if (!_unrecognisedToolNames.TryGetValue(sessionId, out var bucket))
        {
            bucket = new HashSet<string>(StringComparer.Ordinal);
            _unrecognisedToolNames[sessionId] = bucket;
        }

        // Caps the diagnostic set at 16 names per session. Further new names are dropped, so the
        // drift warning stays bounded.
        if (bucket.Count < MaxUnrecognisedToolNames)
        {
            bucket.Add(toolName);
        }
    }

    private void MaybeWarnSchemaDrift(Guid sessionId)
    {
        // A foreground launch seen in this session means detection works, and no warning is
        // raised.
        if (_foregroundAgentLaunchSeen.Contains(sessionId)) { return; }
        // Add returns false after the first warning, so each session warns once.
        if (!_driftWarned.Add(sessionId)) { return; }

        string toolNamesJoined;
        if (_unrecognisedToolNames.TryGetValue(sessionId, out var names) && names.Count > 0)
        {
            toolNamesJoined = string.Join(", ", names);
        }
        else
        {
            toolNamesJoined = "(none observed)";
        }

        var sessionName = _sessions.FirstOrDefault(s => s.Id == sessionId)?.Name ?? "?";
        _logger.Warning(
            "Background-task bracket drift: session {Id} ({Name}) saw SubagentStop with no open task — "
            + "unrecognised launch tool(s) this session: {ToolNames}. "
            + "The subagent-launch hook schema may have changed; "
            + "the Subagents-Working cue will not show until detection is updated.",
            sessionId, sessionName, toolNamesJoined);
    }

    private void SyncBusyTimestamp(Session session, bool busyBefore)
    {
        var busyAfter = session.Status == SessionStatus.Working || session.BackgroundTaskCount > 0;
        if (busyAfter && !busyBefore)
        {
            _workingEnteredAt[session.Id] = _clock.UtcNow;
        }
        else if (!busyAfter && busyBefore)
        {
            _workingEnteredAt.TryRemove(session.Id, out _);
        }
    }

    private void TryCaptureClaudeSessionPointer(Session session, GardaBex.HookHelper.HookEvent evt)
    {
        if (string.IsNullOrEmpty(evt.ClaudeSessionId))
        {
            return;
        }

        // Whether the id is unchanged is computed before the pointer is overwritten below.
        // Afterwards the comparison would always be equal.
        var isStartEvent = evt.Event == HookEventKind.SessionStart;
        var unchanged = string.Equals(
            session.LastClaudeSessionId,
            evt.ClaudeSessionId,
            StringComparison.Ordinal);

        // Last-wins pointer adoption. The hook JSON "session_id" is claude's
        // ACTIVE conversation id, refreshed on every hook fire — so the
        // pointer tracks whatever claude is currently writing, including
        // adoption across a mid-turn /clear.

        session.LastClaudeSessionId = evt.ClaudeSessionId;
        // The pointer's cwd is the effective cwd at capture time. SpawnAsync later resumes only
        // when this value matches the new effective cwd ordinally.
        session.LastClaudeSessionCwd = EffectiveCwd(session);

        if (isStartEvent)
        {
            // A SessionStart invalidates any "real resume" flag until that
            // conversation actually produces a turn — a later non-SessionStart
            // hook with the same id flips it true below.
            session.LastClaudeSessionHasTurn = false;
            return;
        }

        // Non-SessionStart hook: turn-observed only with an unchanged id.
        if (unchanged)
        {
            session.LastClaudeSessionHasTurn = true;
        }
    }

    private void TryUpdatePermissionMode(Session session, GardaBex.HookHelper.HookEvent evt)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!evt.Payload.TryGetProperty("permission_mode", out var modeEl)
            || modeEl.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var newMode = modeEl.GetString();
        if (string.IsNullOrEmpty(newMode))
        {
            return;
        }

        if (string.Equals(session.PermissionMode, newMode, StringComparison.Ordinal))
        {
            return;
        }

        if (!KnownPermissionModes.Contains(newMode))
        {
            bool isNewUnknown;
            // Hook callbacks can run concurrently, so this process-wide set is locked. Each
            // unknown mode is logged once per app run, yet it is still applied.
            lock (_seenUnknownPermissionModes)
            {
                isNewUnknown = _seenUnknownPermissionModes.Add(newMode);
            }
            if (isNewUnknown)
            {
                _logger.Information(
                    "SessionManager: observed unknown permission_mode value {Mode} for session {SessionId} ({Name})",
                    newMode, session.Id, session.Name);
            }
        }

        session.PermissionMode = newMode;
        Raise(SessionPermissionModeChanged, new SessionPermissionModeChangedEventArgs(session, newMode));
    }

    private void TryUpdateModel(Session session, GardaBex.HookHelper.HookEvent evt)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!evt.Payload.TryGetProperty("model", out var modelEl)
            || modelEl.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var newModel = modelEl.GetString();
        if (string.IsNullOrEmpty(newModel))
        {
            return;
        }

        if (string.Equals(session.Model, newModel, StringComparison.Ordinal))
        {
            return;
        }

        session.Model = newModel;
        Raise(SessionModelChanged, new SessionModelChangedEventArgs(session, newModel));

        // Fire and forget: PersistSafeAsync catches and logs its own failures.
        PersistSafeAsync();
    }

    private void TryUpdateEffort(Session session, GardaBex.HookHelper.HookEvent evt)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!evt.Payload.TryGetProperty("effort", out var effortEl)
            || effortEl.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!effortEl.TryGetProperty("level", out var levelEl)
            || levelEl.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var newEffort = levelEl.GetString();
        if (string.IsNullOrEmpty(newEffort))
        {
            return;
        }

        if (string.Equals(session.Effort, newEffort, StringComparison.Ordinal))
        {
            return;
        }

        session.Effort = newEffort;
        Raise(SessionEffortChanged, new SessionEffortChangedEventArgs(session, newEffort));

        PersistSafeAsync();
    }

    private async Task PersistSafeAsync()
    {
        try { await PersistAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.Warning(ex, "Background persist after model/effort change failed."); }
    }

    private void SetTerminated(Guid sessionId)
    {
        _gate.Wait();
        try { _terminated.Add(sessionId); }
        finally { _gate.Release(); }
    }

    private async Task<Session?> FindAsync(Guid id, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return _sessions.FirstOrDefault(s => s.Id == id); }
        finally { _gate.Release(); }
    }

    private void MaybeRaiseFinishNotification(
        Session session,
        GardaBex.HookHelper.HookEvent evt,
        SessionStatus statusBefore,
        SessionStatus statusAfter,
        bool busyBefore,
        bool busyAfter,
        DateTime? busyEnteredAt)
    {
        if (!session.NotifyOnFinish) { return; }

        // The turn-end cue needs a busy → idle edge that lands on Waiting. If background tasks are
        // still open, busyAfter stays true and no toast fires until they finish.
        var busyTransition = busyBefore && !busyAfter && statusAfter == SessionStatus.Waiting;
        var idleHookOrTurnEnd =
            evt.Event == HookEventKind.Stop ||
            (evt.Event == HookEventKind.Notification && HookEventRouter.IsIdlePromptNotification(evt));

        // The "I'm free" cue is a long-task-completion signal: only fire when
        // the turn just ended AND the session had been busy for at least
        // MinWorkingDurationForTurnEndNotification (default 5s), so quick
        // replies don't fire a toast each time.
        if (busyTransition && idleHookOrTurnEnd)
        {
            // With no recorded entry time the duration is zero, so the 5 s default threshold
            // suppresses the toast.
            var busyDuration = busyEnteredAt is { } enteredAt
                ? _clock.UtcNow - enteredAt
                : TimeSpan.Zero;
            if (busyDuration >= MinWorkingDurationForTurnEndNotification)
            {
                Raise(SessionFinishNotificationRequested, new SessionFinishNotificationRequestedEventArgs(session, FinishNotificationKind.TurnEnd));
            }
            // A qualifying turn end never also raises the permission cue.
            return;
        }

        // The permission cue fires only when the PermissionRequest itself produced
        // WaitingForPermission.
        if (statusAfter == SessionStatus.WaitingForPermission && evt.Event == HookEventKind.PermissionRequest)
        {
            Raise(SessionFinishNotificationRequested, new SessionFinishNotificationRequestedEventArgs(session, FinishNotificationKind.PermissionGate));
        }
    }

    private void MaybeClearResumePointerOnFailure(
        Session session,
        bool spawnedWithResume,
        string? resumedId,
        string? failureReason)
    {
        // A spawn without --resume never clears the pointer; the failure then stays only in
        // LastError.
        if (!spawnedWithResume) { return; }
        var hadCachedId = !string.IsNullOrEmpty(resumedId);

        // All three pointer fields are cleared together, so the next spawn starts a new
        // conversation instead of retrying the same resume.
        session.LastClaudeSessionId = null;
        session.LastClaudeSessionCwd = null;
        session.LastClaudeSessionHasTurn = false;
        session.SpawnedWithResume = false;

        var message = hadCachedId
            ? $"could not resume conversation {resumedId}: {failureReason}"
            : $"could not resume conversation: {failureReason}";

        session.LastError = message;
        Raise(SessionResumeFailed, new SessionResumeFailedEventArgs(session.Id, session.Name, message));
    }

    private void MaybeRaiseErroredFinishNotification(Session session)
    {
        if (!session.NotifyOnFinish) { return; }
        Raise(SessionFinishNotificationRequested, new SessionFinishNotificationRequestedEventArgs(session, FinishNotificationKind.Errored));
    }

    /// <summary>
    /// User interrupt (Esc / Ctrl+C) while claude.exe is active.
    /// Resets <see cref="SessionStatus.Working"/> and
    /// <see cref="SessionStatus.WaitingForPermission"/> back to
    /// <see cref="SessionStatus.Waiting"/>; the next hook event reports the
    /// real terminus. No-op on a session that isn't currently interruptible.
    /// </summary>
    public void OnUserInterrupt(Guid sessionId)
    {
        _gate.Wait();
        Session? session;
        bool terminated;
        try
        {
            session = _sessions.FirstOrDefault(s => s.Id == sessionId);
            terminated = _terminated.Contains(sessionId);
            if (session is not null && !terminated)
            {
                // A user interrupt closes every pending grant. The next hook reports the real
                // state.
                _permissionGates.TryRemove(sessionId, out _);
            }
        }
        finally
        {
            _gate.Release();
        }

        if (session is null || terminated)
        {
            return;
        }

        // The background-task ledger is deliberately NOT cleared — an
        // interrupt can stop the turn while background subagents keep
        // running and the card must keep showing them.

        var previousStatus = session.Status;
        // Only Working and WaitingForPermission count as interruptible; other statuses are left
        // alone.
        if (previousStatus != SessionStatus.Working
            && previousStatus != SessionStatus.WaitingForPermission)
        {
            _logger.Debug(
                "User interrupt for session {SessionId} ({Name}) ignored: status {Status} is not interruptible.",
                session.Id, session.Name, previousStatus);
            return;
        }

        // Interrupt IS relinquishment: → Waiting via the same
        // TransitionStatus path every other transition uses.
        TransitionStatus(session, SessionStatus.Waiting, "user-interrupt");
        _logger.Information(
            "User interrupt for session {SessionId} ({Name}): {Previous} → Waiting via PTY keystroke.",
            session.Id, session.Name, previousStatus);
    }

    /// <summary>
    /// Runs a branch reconcile for the session (see
    /// <see cref="ReconcileBranchAsync"/>). Mutations on a stopped/terminated
    /// session are ignored.
    /// </summary>
    public Task RefreshBranchAsync(Guid sessionId) => ReconcileBranchAsync(sessionId);

    /// <summary>
    /// Start (or restart) the session's <c>.git/HEAD</c> watcher. The
    /// factory hands the watcher the HEAD path when the repo layout was
    /// resolved (null = no repo → inert watcher); the watcher itself never
    /// shells out. The watcher is owned by
    /// SessionManager and disposed on the terminate paths.
    /// </summary>
    private async Task AttachHeadWatcherAsync(Session session, string effectiveCwd, CancellationToken ct)
    {
        string? gitDir;
        if (_gitService is not null)
        {
            gitDir = await _gitService.GetGitDirAsync(effectiveCwd, ct).ConfigureAwait(false);
        }
        else
        {
            gitDir = null;
        }

        var headPath = gitDir is not null ? Path.Combine(gitDir, "HEAD") : null;

        GardaBex.Git.HeadWatcher watcher;
        try
        {
            watcher = _headWatcherFactory(effectiveCwd, headPath);
        }
        catch (Exception ex)
        {
            _logger.Warning(
                ex,
                "AttachHeadWatcher: failed to construct watcher for session {SessionId} ({Name}) cwd={Cwd}; branch reconciliation will be inert.",
                session.Id, session.Name, effectiveCwd);
            return;
        }

        // Inert-for-a-git-repo is suspicious — log a WARN so a regression
        // that silently disables branch sync surfaces
        // immediately.
        if (gitDir is not null && watcher.IsInert)
        {
            _logger.Warning(
                "AttachHeadWatcher: session {SessionId} ({Name}) cwd={Cwd} is under git (gitDir={GitDir}) but the HEAD watcher is inert — Session.Branch will not reconcile to external checkouts.",
                session.Id, session.Name, effectiveCwd, gitDir);
        }

        var sessionId = session.Id;
        // The handler discards the task. ReconcileBranchAsync handles lookup and persist errors
        // itself.
        watcher.HeadChanged += (_, _) => _ = ReconcileBranchAsync(sessionId);

        _gate.Wait();
        try
        {
            // A watcher already registered for this session is disposed and replaced, so each
            // session has at most one live watcher.
            if (_headWatchers.Remove(sessionId, out var stale))
            {
                try { stale.Dispose(); } catch { /* best-effort */ }
            }
            _headWatchers[sessionId] = watcher;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void DisposeHeadWatcher(Guid sessionId)
    {
        GardaBex.Git.HeadWatcher? watcher;
        _gate.Wait();
        try
        {
            _headWatchers.Remove(sessionId, out watcher);
        }
        finally
        {
            _gate.Release();
        }

        if (watcher is null) { return; }

        try { watcher.Dispose(); }
        catch (Exception ex)
        {
            _logger.Warning(ex, "DisposeHeadWatcher: error disposing watcher for session {SessionId}.", sessionId);
        }
    }

    /// <summary>
    /// One HEAD read at spawn seeds <see cref="Session.Branch"/> on the
    /// current branch value, before the watcher anchors. Publishes like any
    /// other change (the UI-thread marshal happens in the branch handler).
    /// </summary>
    private async Task SeedBranchAfterSpawnAsync(Session session, string effectiveCwd, CancellationToken ct)
    {
        if (_gitService is null) { return; }

        string branchRead;
        try { branchRead = await _gitService.GetCurrentBranchAsync(effectiveCwd, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; } // caller's cancellation still propagates
        catch (Exception ex)
        {
            _logger.Debug(
                ex,
                "SeedBranchAfterSpawnAsync: GetCurrentBranchAsync failed for session {SessionId} cwd={Cwd}; leaving Session.Branch unchanged until the watcher reconciles.",
                session.Id, effectiveCwd);
            return;
        }

        var changed = false;
        string? previous;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Stop ran while the read was in flight: leave Branch alone.
            if (_terminated.Contains(session.Id)) { return; }
            previous = session.Branch;
            if (!string.Equals(previous, branchRead, StringComparison.Ordinal))
            {
                session.Branch = branchRead;
                changed = true;
            }
        }
        finally
        {
            _gate.Release();
        }

        if (changed)
        {
            Raise(
                SessionBranchChanged,
                new SessionBranchChangedEventArgs(
                    session: session,
                    oldBranch: previous,
                    newBranch: branchRead));
        }
    }

    /// <summary>
    /// Reconcile <see cref="Session.Branch"/> with the real current branch.
    /// Fired by the <c>.git/HEAD</c> watcher's HeadChanged
    /// subscription and by <see cref="RefreshBranchAsync"/>. Failures leave
    /// the branch value unchanged and mark the session as
    /// branch-lookup-failed so consumers can surface staleness.
    /// </summary>
    private async Task ReconcileBranchAsync(Guid sessionId)
    {
        if (_gitService is null) { return; }

        await _gate.WaitAsync().ConfigureAwait(false);
        Session? session;
        string effectiveCwd;
        bool previouslyFailed;
        bool flagWasPreviouslyClear;
        try
        {
            if (_terminated.Contains(sessionId)) { return; }
            session = _sessions.FirstOrDefault(s => s.Id == sessionId);
            if (session is null) { return; }

            previouslyFailed = session.BranchLookupFailed;
            // Reconciles can overlap (HEAD watcher plus refresh). The "true" state event fires
            // only for the call that actually set the flag.
            flagWasPreviouslyClear = !session.BranchReconciling;
            session.BranchReconciling = true;
            effectiveCwd = EffectiveCwd(session);
        }
        finally
        {
            _gate.Release();
        }

        // If BranchReconciling transitioned from false to true, the flag changed → fire the event
        if (flagWasPreviouslyClear)
        {
            Raise(SessionBranchStateChanged, new SessionBranchStateChangedEventArgs(session, reconciling: true, lookupFailed: previouslyFailed));
        }

        // Outside the lock: do the lookup + UI publication. ConfigureAwait(false)
        // is safe here — the consumer marshals onto the Dispatcher inside the
        // event handler. A failed lookup is logged and degrades to the
        // previous branch value.
        string? newBranch = null;
        bool lookupThrew = false;
        string failureMessage = string.Empty;
        try
        {
            newBranch = await _gitService.GetCurrentBranchAsync(effectiveCwd).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            lookupThrew = true;
            failureMessage = ex.Message;
            _logger.Warning(
                ex,
                "ReconcileBranchAsync: GetCurrentBranchAsync threw for session {SessionId} cwd={Cwd}.",
                sessionId, effectiveCwd);
        }

        bool branchChanged = false;
        string? oldBranchValue = null;
        bool failureFlagCleared = false;
        bool failureFlagSet = false;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The session may have stopped during the lookup. The flag is still cleared, and no
            // other state is touched.
            if (_terminated.Contains(sessionId))
            {
                // Terminated between the gate-pair — clear the reconciling flag so a
                // later reader doesn't see a stuck true.
                session.BranchReconciling = false;
                return;
            }

            if (lookupThrew)
            {
                // Failure path: set the flag but do NOT touch Session.Branch.
                // Stale display is intentional, with the toast as the surface.
                if (!session.BranchLookupFailed)
                {
                    session.BranchLookupFailed = true;
                    failureFlagSet = true;
                }
            }
            else
            {
                oldBranchValue = session.Branch;
                if (!string.Equals(oldBranchValue, newBranch, StringComparison.Ordinal))
                {
                    session.Branch = newBranch;
                    branchChanged = true;
                }

                if (session.BranchLookupFailed)
                {
                    session.BranchLookupFailed = false;
                    failureFlagCleared = true;
                }
            }

            // Always reset BranchReconciling on exit.
            session.BranchReconciling = false;
        }
        finally
        {
            _gate.Release();
        }

        // Always raise the state-changed event (whether or not the flag transitioned),
        // so consumers can drive retry-in-progress affordances from the BranchReconciling
        // bit without needing a per-call value comparison.
        Raise(SessionBranchStateChanged, new SessionBranchStateChangedEventArgs(session, reconciling: false, lookupFailed: session.BranchLookupFailed));

        if (failureFlagSet)
        {
            Raise(
                SessionBranchLookupFailed,
                new SessionBranchLookupFailedEventArgs(
                    session: session,
                    message: failureMessage));
        }

        if (branchChanged)
        {
            Raise(
                SessionBranchChanged,
                new SessionBranchChangedEventArgs(
                    session: session,
                    oldBranch: oldBranchValue,
                    newBranch: newBranch));

            // Best-effort persist of the new branch value. PersistAsync
            // re-acquires the same SemaphoreSlim(1,1) gate, so this stays
            // outside any current lock holder.
            try
            {
                // Persist runs after the gate is released, because PersistAsync takes the same
                // non-reentrant semaphore.
                await PersistAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "ReconcileBranchAsync: persistence failed after Session.Branch change for {SessionId}.", sessionId);
            }
        }

        // A clear without a value change is still a state transition worth
        // observing — the per-call event above carries it; log a Core-side trace.
        if (failureFlagCleared && !(branchChanged))
        {
            _logger.Debug(
                "ReconcileBranchAsync: BranchLookupFailed cleared for session {SessionId} without a branch value change.",
                sessionId);
        }
    }


    /// <summary>
    /// Single firing point for the per-session status state-change event.
    /// Same-value calls are no-ops; effectful transitions
    /// mutate <see cref="Session.Status"/> then raise the event.
    /// </summary>
    private void TransitionStatus(Session session, SessionStatus next, string trigger = "unspecified")
    {
        var old = session.Status;
        // Same-status calls return early: no event, no timestamp change and no unseen update.
        if (old == next)
        {
            return;
        }

        var busyBefore = old == SessionStatus.Working || session.BackgroundTaskCount > 0;
        session.Status = next;
        // Runs before the unseen update and the event, so subscribers see a busy timestamp
        // consistent with the new status.
        SyncBusyTimestamp(session, busyBefore);
        UpdateUnseenForTransition(session, old, next);

        _logger.Information(
            "Status sessionId={SessionId} name={Name} prev={Prev} next={Next} trigger={Trigger}",
            session.Id,
            session.Name,
            old,
            next,
            trigger);

        Raise(SessionStatusChanged, new SessionStatusChangedEventArgs(session, old, next));
    }

    /// <summary>
    /// Unseen marker transition logic — fired on every Working →
    /// Waiting / Errored edge on an unfocused session. Marker sets are gated
    /// by <see cref="UnseenMarkerEnabled"/> (wired to the app-settings
    /// toggle); entering Working always clears the marker.
    /// </summary>
    private void UpdateUnseenForTransition(Session session, SessionStatus prev, SessionStatus next)
    {
        // Entering Working clears the marker even when the unseen setting is off.
        if (next == SessionStatus.Working)
        {
            // Entering Working is the unseen marker's return edge.
            SetUnseen(session, false);
            return;
        }
        // Marker SETS follow the marker SETTING only; clearing still honours
        // the return-to-Working edge above.
        if (!UnseenMarkerEnabled)
        {
            return;
        }
        // Only the Working → (Waiting | Errored) edge sets the marker.
        var edgeFired = prev == SessionStatus.Working
            && next is SessionStatus.Waiting or SessionStatus.Errored;
        if (!edgeFired)
        {
            return;
        }
        // Only unfocused sessions accumulate the marker; with no focused
        // session every edge fires.
        // A null FocusedSessionId never matches, so every unfocused edge marks the session.
        var focusedMatches = session.Id == FocusedSessionId;
        if (!focusedMatches)
        {
            SetUnseen(session, true);
        }
    }

    /// <summary>
    /// Per-session setter that fires the event on value transitions
    /// only (redundant same-value sets are no-ops) so the VM's
    /// CollectionChanged-driven mirror stays observational.
    /// </summary>
    private void SetUnseen(Session session, bool value)
    {
        if (session.IsUnseen == value)
        {
            return;
        }
        session.IsUnseen = value;
        Raise(SessionUnseenChanged, new SessionUnseenChangedEventArgs(session, value));
    }

    /// <summary>
    /// Called by the VM when the user explicitly selects a session card.
    /// Clears the unseen marker so the dot + highlight go away.
    /// No-op when the session is unknown or not currently
    /// marked unseen.
    /// </summary>
    public void MarkSeen(Guid sessionId)
    {
        _gate.Wait();
        Session? session;
        try
        {
            session = _sessions.FirstOrDefault(s => s.Id == sessionId);
        }
        finally { _gate.Release(); }

        if (session is null) { return; }
        SetUnseen(session, false);
    }

    /// <summary>
    /// Clears every unseen marker. An explicit no-op when no markers exist
    /// (the per-session setter short-circuits on the same-value case).
    /// </summary>
    public void ClearAllUnseen()
    {
        _gate.Wait();
        Session[] snapshot;
        try
        {
            snapshot = _sessions.ToArray();
        }
        finally { _gate.Release(); }

        foreach (var s in snapshot)
        {
            SetUnseen(s, false);
        }
    }

    private void Raise<TArgs>(EventHandler<TArgs>? handler, TArgs args)
        where TArgs : EventArgs
    {
        if (handler is null)
        {
            return;
        }

        // Each subscriber is invoked separately, so one that throws cannot stop the others; the
        // exception is logged.
        foreach (EventHandler<TArgs> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(this, args);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Event subscriber threw; isolating other subscribers.");
            }
        }
    }


    internal void ForceStatusForTest(Session session, SessionStatus status)
    {
        TransitionStatus(session, status);
    }

    internal void MarkRebindInFlightForTest(Guid sessionId)
    {
        _gate.Wait();
        try { _rebindInFlight.Add(sessionId); }
        finally { _gate.Release(); }
    }

    internal void RaiseStatusChangedForTest(Session session, SessionStatus oldStatus, SessionStatus newStatus)
    {
        Raise(SessionStatusChanged, new SessionStatusChangedEventArgs(session, oldStatus, newStatus));
    }

    internal void DispatchHookEventForTest(Guid sessionId, GardaBex.HookHelper.HookEvent evt)
    {
        OnHookEvent(sessionId, evt);
    }

    internal (HookEventKind Event, DateTime At)? TryGetLastHookEventForTest(Guid sessionId)
    {
        return _lastHookEvent.TryGetValue(sessionId, out var v) ? v : null;
    }

    internal int BackgroundTaskCountForTest(Guid sessionId)
    {
        _gate.Wait();
        try
        {
            return _backgroundTasks.TryGetValue(sessionId, out var s)
                ? s.Keyed.Count + s.UncorrelatedCount : 0;
        }
        finally { _gate.Release(); }
    }

    private static Session MapToSession(GardaBex.Persistence.Models.PersistedSession p) => new()
    {
        Id = p.Id,
        Name = p.Name,
        WorkingDirectory = p.WorkingDirectory,
        WorktreePath = p.WorktreePath,
        Branch = p.Branch,
        BoardPosition = new BoardPosition(p.BoardPosition.X, p.BoardPosition.Y),
        SkipPermissions = p.SkipPermissions,
        // Sessions did not persist PermissionMode; derive a
        // sensible default from SkipPermissions so the slot-3 label
        // shows "bypass" for sessions that were saved with skip=true.
        PermissionMode = p.SkipPermissions ? "bypassPermissions" : "default",
        SlotNumber = p.SlotNumber,
        TerminalForeground = p.TerminalForeground,
        TerminalBackground = p.TerminalBackground,
        TerminalFontFamily = p.TerminalFontFamily,
        TerminalFontSize = p.TerminalFontSize,
        TerminalLineHeight = p.TerminalLineHeight,
        AccentColor = p.AccentColor,
        SkinId = p.SkinId,
        NotifyOnFinish = p.NotifyOnFinish,
        IsUnseen = p.IsUnseen,
        LastClaudeSessionId = p.LastClaudeSessionId,
        LastClaudeSessionCwd = p.LastClaudeSessionCwd,
        LastClaudeSessionHasTurn = p.LastClaudeSessionHasTurn,
        Model = p.Model,
        Effort = p.Effort,
    };

    private static GardaBex.Persistence.Models.PersistedSession MapToPersisted(Session s) => new()
    {
        Id = s.Id,
        Name = s.Name,
        WorkingDirectory = s.WorkingDirectory,
        WorktreePath = s.WorktreePath,
        Branch = s.Branch,
        BoardPosition = new GardaBex.Persistence.Models.PersistedBoardPosition(s.BoardPosition.X, s.BoardPosition.Y),
        SkipPermissions = s.SkipPermissions,
        SlotNumber = s.SlotNumber,
        TerminalForeground = s.TerminalForeground,
        TerminalBackground = s.TerminalBackground,
        TerminalFontFamily = s.TerminalFontFamily,
        TerminalFontSize = s.TerminalFontSize,
        TerminalLineHeight = s.TerminalLineHeight,
        AccentColor = s.AccentColor,
        SkinId = s.SkinId,
        NotifyOnFinish = s.NotifyOnFinish,
        IsUnseen = s.IsUnseen,
        LastClaudeSessionId = s.LastClaudeSessionId,
        LastClaudeSessionCwd = s.LastClaudeSessionCwd,
        LastClaudeSessionHasTurn = s.LastClaudeSessionHasTurn,
        Model = s.Model,
        Effort = s.Effort,
    };

    private static readonly HashSet<string> KnownPermissionModes = new(StringComparer.Ordinal)
    {
        "default",
        "acceptEdits",
        "plan",
        "auto",
        "bypassPermissions",
    };

    /// <summary>
    /// Known ordinary PreToolUse tool vocabulary — anything else that is not
    /// an agent launch is recorded as unrecognised.
    /// </summary>
    private static readonly HashSet<string> OrdinaryToolAllowlist = new(StringComparer.Ordinal)
    {
        "Bash", "Read", "Write", "Edit", "MultiEdit", "Glob", "Grep",
        "TodoWrite", "WebFetch", "WebSearch", "NotebookEdit"
    };
    /// <summary>
    /// No-op <see cref="IToastService"/> used when SessionManager is constructed
    /// without a toast service (test fixtures + DI default).
    /// </summary>
    private sealed class NopToastService : IToastService
    {
        public static readonly NopToastService Instance = new();

        public void ShowSuccess(string title, string body) { }
        public void ShowError(string title, string body) { }
        public void ShowInformational(string title, string body) { }
    }
}
