using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using GardaBex.ConPty;
using Serilog;

namespace GardaBex.UI.Terminal;

/// <summary>
/// Multiplexes many IPtyService sessions into ONE shared WebView2 xterm host.
/// Each session gets its own xterm.js Terminal instance on the JS side, keyed by
/// sessionId. Only one Terminal is visible at a time (the user-picked session);
/// the others keep running in the background so switching tabs is instant and
/// preserves per-session scrollback, cursor, and process output.
///
/// Replaces the per-session TerminalHost model that allocated a fresh WebView2
/// on every tab select. Lifecycle:
///   1. Construction: mux is created in the host's PTY-wired path. The outbound
///      callback round-trips JSON to the WebView via ExecuteScriptAsync('window.__tm.receive(...)').
///   2. Attach(sessionId, pty): register the pty (or rebind it), start a background
///      pump reading pty.Output. The pump dispatches string chunks to the
///      dispatcher thread, where PostOutput routes to xterm.
///   3. Detach(): clear the visible session, hide all Terminals in the JS layer.
///      The pump is NOT cancelled here — only Attach (or Dispose) cancels it.
///      This keeps the background terminal alive while not visible.
///   4. Dispose: cancel pumps, destroy all JS Terminals.
///
/// Thread affinity: PostXxx may be called from any thread; they serialize via
/// the outbound callback. The outbound callback owns the dispatcher hop. The
/// output pump enqueues each chunk onto the dispatcher, and RouteOutput drops
/// chunks for sessions that have since been removed.
/// </summary>
internal sealed class TerminalSessionMux : IDisposable
{
    private readonly Action<string> _outbound;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger _logger;

    // Map of sessionId -> per-session state. Read by the pump and writer
    // paths from arbitrary threads; only mutated under _sessionsLock.
    private readonly Dictionary<Guid, PerSessionState> _sessions = new();

    // Serializes session-map mutations. Read paths take this to match the
    // write path; dispatcher-thread handlers race with Attach calls from the
    // UI thread, so any reader that needs an atomic snapshot has to lock.
    private readonly object _sessionsLock = new();

    // Backlog of pending outbound messages until the ready signal.
    // Drained on OnReady. Keeps the JS ctor-race window
    // recoverable: pump threads can publish output before the WebView finishes
    // loading, and we don't want those bytes dropped on the floor.
    private readonly ConcurrentQueue<string> _queue = new();

    // Guards the hand-off between queueing and direct sends around OnReady.
    private readonly object _readyLock = new();

    // Visibility is written and read under _sessionsLock; it is advisory,
    // not a correctness invariant.
    private Guid? _visibleSessionId;
    /// <summary>
    /// Set only after the queue has been drained; see OnReady for the ordering this relies on.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Int rather than bool so Dispose can flip it atomically with Interlocked.Exchange and run
    /// only once.
    /// </summary>
    private int _disposed;

    public Guid? VisibleSessionId
    {
        get { lock (_sessionsLock) return _visibleSessionId; }
    }
    public bool IsReady => _ready;

    public TerminalSessionMux(Action<string> outbound, IDispatcher dispatcher, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(outbound);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        _outbound = outbound;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <summary>True when the mux has a registered session for this id.</summary>
    public bool ContainsSession(Guid sessionId)
    {
        lock (_sessionsLock)
        {
            return _sessions.ContainsKey(sessionId);
        }
    }

    /// <summary>The pty registered for the session, or null. Used by the
    /// same-pane-reactivate path (TerminalManager.CompleteSessionActivation):
    /// re-navigating a session whose pane is already gone skipped Attach, so
    /// the host began a new read cycle against a mux that still held the old
    /// pty, and the re-read restored a pre-restart buffer over the fresh start.</summary>
    public IPtySession? TryGetPty(Guid sessionId)
    {
        lock (_sessionsLock)
        {
            return _sessions.TryGetValue(sessionId, out var state) ? state.Pty : null;
        }
    }

    /// <summary>Number of registered sessions.</summary>
    public int SessionCount
    {
        get { lock (_sessionsLock) return _sessions.Count; }
    }

    /// <summary>
    /// Registers the pty for sessionId on first attach; rebinds the pump on
    /// subsequent attaches. On first attach the xterm.js Terminal is instantiated
    /// in the JS host before the pump starts, so the first bytes the pty produces
    /// have a Terminal to land in. Either way the session becomes the visible one.
    ///
    /// Returns true when the mapping actually changed (new session OR rebind to
    /// a different pty) — false on a same-pty re-attach. On a same-pty re-attach
    /// the pump is already running, so the caller must NOT start a second one
    /// (the old HostForSession path ran an unconditional second read loop).
    /// </summary>
    public bool Attach(Guid sessionId, IPtySession pty)
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, this);
        ArgumentNullException.ThrowIfNull(pty);
        if (sessionId == Guid.Empty) throw new ArgumentException("sessionId must not be empty", nameof(sessionId));

        PerSessionState? existing;
        bool changed;
        lock (_sessionsLock)
        {
            // The lock covers only the lookup, so two concurrent first attaches for the same id
            // could both see no entry; Attach is expected to be called from one thread.
            _sessions.TryGetValue(sessionId, out existing);
        }
        if (existing is null)
        {
            // First time we've seen this session — instantiate the xterm Terminal
            // on the JS side and start pumping its output.
            EnsureInstance(sessionId, pty);
            changed = true;
        }
        else if (!ReferenceEquals(existing.Pty, pty))
        {
            // Restart: same session, different pty. Cancel and replace the pump,
            // keep the existing Terminal on the JS side (it's just the same
            // xterm.js instance with a new pty source).
            try { existing.PumpCts.Cancel(); } catch { }
            // The old pump sees cancellation and exits; its loop rereads the state under the lock,
            // so it never reads the new pty.
            existing.PumpCts.Dispose();
            existing.Pty = pty;
            existing.PumpCts = new CancellationTokenSource();
            // A fresh decoder discards partial UTF-8 bytes left from the old pty, which would
            // otherwise corrupt the first character of the new stream.
            existing.Decoder = Encoding.UTF8.GetDecoder();
            // Not awaited on purpose; the pump runs in the background until cancelled or its
            // channel closes.
            PumpOutputAsync(sessionId, existing.PumpCts.Token);
            changed = true;
        }
        else
        {
            changed = false;
        }
        lock (_sessionsLock)
        {
            // The session is made visible even on a same-pty re-attach, so switching back to a tab
            // always shows it.
            _visibleSessionId = sessionId;
        }
        PostShowInstance(sessionId);
        return changed;
    }

    /// <summary>
    /// Hides all Terminal instances. Does NOT cancel any pump and does NOT
    /// destroy any session — hidden sessions keep running in the background
    /// and continue pushing output to the (now-hidden) terminal, so the user
    /// finds the output already accumulated when they switch back. Only
    /// RemoveSession actually tears a session down.
    /// </summary>
    public void Detach()
    {
        if (_disposed == 1) return;
        lock (_sessionsLock)
        {
            _visibleSessionId = null;
        }
        PostHideAll();
    }

    /// <summary>
    /// Tears down the session: cancels the pump, destroys the JS Terminal. Use
    /// when the pty itself has exited or been Kill()'d.
    /// </summary>
    public void RemoveSession(Guid sessionId)
    {
        if (_disposed == 1) return;
        PerSessionState? state;
        lock (_sessionsLock)
        {
            // Unknown ids are ignored, so removing a session twice has no effect.
            if (!_sessions.TryGetValue(sessionId, out state)) return;
            _sessions.Remove(sessionId);
            if (_visibleSessionId == sessionId) _visibleSessionId = null;
        }
        // Cancel and Dispose are each guarded so a failure in one still lets the JS instance be
        // destroyed.
        try { state.PumpCts.Cancel(); } catch { }
        try { state.PumpCts.Dispose(); } catch { }
        PostDestroyInstance(sessionId);
    }

    /// <summary>
    /// Marks the WebView as ready (called from the host after WebView2.NavigateToString
    /// is dispatched). Drains the queue in order so the early pump output
    /// (which may have arrived before JS finished loading) lands in the right order.
    /// </summary>
    public void OnReady()
    {
        if (_disposed == 1) return;
        // Draining and setting _ready happen under _readyLock, so no message can be queued
        // between the drain and the flag.
        lock (_readyLock)
        {
            while (_queue.TryDequeue(out var json))
            {
                try { _outbound(json); }
                catch (Exception ex) { _logger.Debug(ex, "Outbound failed during ready flush"); }
            }
            // Setting ready only after draining keeps queued messages ahead of new ones from
            // PostOrQueue.
            _ready = true;
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        Guid[] sessionIds;
        PerSessionState[] states;
        lock (_sessionsLock)
        {
            sessionIds = _sessions.Keys.ToArray();
            states = _sessions.Values.ToArray();
            // Clearing the map makes running pumps exit on their next loop and makes RouteOutput
            // drop chunks already queued on the dispatcher.
            _sessions.Clear();
            _visibleSessionId = null;
        }

        foreach (var state in states)
        {
            try { state.PumpCts.Cancel(); } catch { }
            try { state.PumpCts.Dispose(); } catch { }
        }
        foreach (var sid in sessionIds)
        {
            // Sent after disposal begins, so destroy messages still go out; if the WebView never
            // became ready they stay queued and are never sent.
            try { PostDestroyInstance(sid); } catch { }
        }
    }

    // ---- Internal: per-session state ----

    internal sealed class PerSessionState
    {
        public IPtySession Pty = null!;
        public CancellationTokenSource PumpCts = null!;
        public Decoder Decoder = null!;
    }

    /// <summary>
    /// Instantiates the xterm.js Terminal for a session and starts the output
    /// pump. Used by Attach's first-attach path: the state is stored in
    /// _sessions (under _sessionsLock) before the create message is posted and
    /// the pump that feeds the JS Terminal starts.
    /// </summary>
    private void EnsureInstance(Guid sessionId, IPtySession pty)
    {
        var state = new PerSessionState
        {
            Pty = pty,
            PumpCts = new CancellationTokenSource(),
            Decoder = Encoding.UTF8.GetDecoder(),
        };
        lock (_sessionsLock)
        {
            // Stored before the create message and before the pump starts, so the pump's first
            // lookup finds this session.
            _sessions[sessionId] = state;
        }

        // Create is posted before the pump starts, so even when queued it stays ahead of any
        // output for this session.
        PostCreateInstance(sessionId);
        PumpOutputAsync(sessionId, state.PumpCts.Token);
    }

    // ---- Internal: output pump ----

    /// <summary>
    /// Background drain: read the per-session pty.Output Channel, decode bytes
    /// via the (held-across-chunks) UTF8 decoder, dispatch to UI thread, post.
    /// Runs on its own task with a per-session CancellationToken so restart
    /// (Attach with a different pty) can swap the pump cleanly without tearing
    /// down the xterm.js Terminal.
    /// </summary>
    private async Task PumpOutputAsync(Guid sessionId, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Snapshot pty reference under the lock so a concurrent Attach
                // swap doesn't make us read from a disposed Channel.
                IPtySession? pty;
                Decoder? decoder;
                lock (_sessionsLock)
                {
                    // A missing entry means the session was removed or the mux disposed, so the
                    // pump ends.
                    if (_sessions.TryGetValue(sessionId, out var state))
                    {
                        pty = state.Pty;
                        decoder = state.Decoder;
                    }
                    else
                    {
                        pty = null;
                        decoder = null;
                    }
                }
                if (pty is null || decoder is null) return;

                ReadOnlyMemory<byte> buf;
                try
                {
                    // Reads wait on the session's own token, so Attach or RemoveSession can stop a
                    // blocked read.
                    buf = await pty.Output.ReadAsync(ct).ConfigureAwait(false);
                }
                catch (ChannelClosedException)
                {
                    // PTY exited. Flush whatever's left so the prompt eventually
                    // shows up, then exit the pump cleanly. The session stays
                    // resolvable; UI handlers (OnExit, etc.) drive RemoveSession.
                    FlushDecoderOnClose(sessionId, decoder);
                    return;
                }

                // Decode bytes → string via the per-session decoder so the trailing
                // UTF-8 sequence buffers across 4KB reads instead of emitting
                // replacement chars on the split.
                var decoded = ArrayPool<char>.Shared.Rent(Math.Max(1, buf.Length));
                try
                {
                    // flush is false so a multi-byte sequence split across reads stays in the
                    // decoder until its remaining bytes arrive.
                    decoder.Convert(buf.Span, decoded.AsSpan(), flush: false, out _, out var charsWritten, out _);
                    if (charsWritten > 0)
                    {
                        var text = new string(decoded, 0, charsWritten);
                        // Each chunk becomes its own dispatcher item; ordering across chunks
                        // depends on the dispatcher keeping enqueue order.
                        _dispatcher.TryEnqueue(() => RouteOutput(sessionId, text));
                    }
                }
                finally { ArrayPool<char>.Shared.Return(decoded); }
            }
        }
        catch (OperationCanceledException) { /* restart or dispose */ }
        catch (Exception ex) { _logger.Warning(ex, "Terminal output pump ended unexpectedly for session {SessionId}", sessionId); }
    }

    private void FlushDecoderOnClose(Guid sessionId, Decoder decoder)
    {
        // Eight chars is ample for the few bytes a UTF-8 decoder can hold back at end of stream.
        Span<char> tail = stackalloc char[8];
        decoder.Convert(ReadOnlySpan<byte>.Empty, tail, flush: true, out _, out var charsWritten, out _);
        if (charsWritten > 0)
        {
            var text = new string(tail[..charsWritten]);
            _dispatcher.TryEnqueue(() => RouteOutput(sessionId, text));
        }
    }

    private void RouteOutput(Guid sessionId, string text)
    {
        if (_disposed == 1) return;
        // Drops chunks queued before the session was removed, so no output reaches a destroyed JS
        // Terminal.
        if (!ContainsSession(sessionId)) return;
        PostOutput(sessionId, text);
    }

    private void PostOrQueue(string json)
    {
        // _ready is read under _readyLock, so a message is either queued before OnReady drains
        // or sent directly after it.
        lock (_readyLock)
        {
            if (!_ready)
            {
                _queue.Enqueue(json);
                return;
            }
        }
        try { _outbound(json); }
        catch (Exception ex) { _logger.Debug(ex, "Outbound post failed"); }
    }

    public void PostSetSubmitMode(bool inverted)
    {
        if (_disposed == 1) return;
        PostOrQueue(JsonSerializer.Serialize(new { type = "setSubmitMode", inverted }));
    }

    /// <summary>
    /// Pushes the resolved palette + font to the session's Terminal instance.
    /// Same _ready-gated queue as Post* — safe to call before the WebView is up;
    /// the JS side latches setAppearance so a Terminal instantiated later
    /// (e.g. on first Attach) still gets the theme.
    /// </summary>
    public void PostSetAppearance(
        Guid sessionId,
        string foreground,
        string background,
        string fontFamily,
        int fontSize,
        double lineHeight)
    {
        if (_disposed == 1) return;
        // These checks run after the disposed check, so a disposed mux ignores even invalid
        // arguments.
        ArgumentException.ThrowIfNullOrEmpty(foreground);
        ArgumentException.ThrowIfNullOrEmpty(background);
        ArgumentException.ThrowIfNullOrEmpty(fontFamily);
        PostOrQueue(JsonSerializer.Serialize(new
        {
            type = "setAppearance",
            sessionId = sessionId.ToString(),
            foreground,
            background,
            fontFamily,
            fontSize,
            lineHeight,
        }));
    }

    private void PostCreateInstance(Guid sessionId) =>
        PostOrQueue(SerializeWithSessionId("createInstance", sessionId));

    private void PostDestroyInstance(Guid sessionId) =>
        PostOrQueue(SerializeWithSessionId("destroyInstance", sessionId));

    private void PostShowInstance(Guid sessionId) =>
        PostOrQueue(SerializeWithSessionId("showInstance", sessionId));

    private void PostHideAll() =>
        PostOrQueue(JsonSerializer.Serialize(new { type = "hideAll" }));

    private void PostOutput(Guid sessionId, string text) =>
        PostOrQueue(JsonSerializer.Serialize(new { type = "output", sessionId = sessionId.ToString(), text }));

    /// <summary>
    /// Session ids are sent in the standard hyphenated Guid form, the same shape TryReadSessionId
    /// accepts back.
    /// </summary>
    private static string SerializeWithSessionId(string type, Guid sessionId) =>
        JsonSerializer.Serialize(new { type, sessionId = sessionId.ToString() });
}
