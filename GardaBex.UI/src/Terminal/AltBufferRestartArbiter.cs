namespace GardaBex.UI.Terminal;

/// <summary>
/// Suppresses the WebView2-beta update-after-resize rendering freeze while a TUI agent is in
/// the alternate screen buffer. The beta runtime parks repaints while a resize is settling, so
/// the screen sits blank for a full ~2s beacon cycle. While the agent is already redrawing over
/// the alt buffer that blank costs nothing; forcing a restart then deafens the hook line
/// beacon, and only the 2s cadence beacon recovers the screen, in a slow, visible settle.
///
/// The arbiter tracks per-session alt-buffer state from ST/CadenceBeacon reports (each reflects
/// the current <c>dumpAllBuffers()</c> result, so a transition is detected by comparing against
/// the last known state) and decides whether a restart should run.
///
/// A transition can also arrive with a burst of reports behind it while the visibility flips
/// on stale state. The restart is rate-limited per session: once it has fired within the
/// cooldown window the session keeps its force-redraw coverage, which is strictly better than
/// burning two more 460ms frame-zoomed restarts on the same frame race.
///
/// This is the double-push recovery. Keying only off ResizeObserver was not enough: a settled
/// 27-column pane turned out to never produce one, so the blank lived on while the
/// diagnostics the gate fired there showed a clean JS updater on a mis-sized canvas.
/// </summary>
internal sealed class AltBufferRestartArbiter
{
    /// <summary>
    /// Per-session state; nothing here locks, so callers must use it from one thread.
    /// </summary>
    private readonly TimeSpan _cooldown;
    private readonly HashSet<Guid> _inAltBuffer = new();
    private readonly Dictionary<Guid, DateTime> _lastRestart = new();

    public AltBufferRestartArbiter(TimeSpan cooldown) => _cooldown = cooldown;

    /// <summary>Seed the rate limiter when the host navigates a stream. The cold WebView2 load
    /// that *follows* (navigating -> NavigationCompleted -> first ST) would otherwise fire a
    /// second restart within the cooldown window for what was a single deliberate navigation.</summary>
    public void NoteStreamStarted(Guid sessionId, DateTime nowUtc) => _lastRestart[sessionId] = nowUtc;

    /// <summary>
    /// The session's tracked alt state, with no transition side effects. The cold-load gate uses
    /// this to treat a session still reporting alt buffer as busy and park the load: a cold load
    /// has no updater to deaf (its serialized bundle installs a fresh one on its own), so the
    /// restart would be pure flash, and firing one would feed the very freeze it arrives to clear.
    /// </summary>
    public bool IsInAltBuffer(Guid sessionId) => _inAltBuffer.Contains(sessionId);

    public bool ShouldRestartOnReport(Guid sessionId, bool active, bool isVisible, DateTime nowUtc)
    {
        var wasInAltBuffer = _inAltBuffer.Contains(sessionId);
        if (active)
            _inAltBuffer.Add(sessionId);
        else
            _inAltBuffer.Remove(sessionId);

        // Only a change of alt-buffer state can trigger a restart; repeated reports of the same
        // state just refresh the tracked state.
        if (active == wasInAltBuffer)
            return false;

        // State is still recorded for hidden sessions, so a later visible report compares against
        // current truth rather than stale state.
        if (!isVisible)
            return false;

        // With a one-second cooldown, a restart at 10:00:00.0 blocks transitions until 10:00:01.0;
        // the check is strict, so exactly one second later a restart is allowed.
        if (_lastRestart.TryGetValue(sessionId, out var last) && nowUtc - last < _cooldown)
            return false;

        // Only an approved restart stamps the time, so suppressed transitions never extend the
        // cooldown.
        _lastRestart[sessionId] = nowUtc;
        return true;
    }

    /// <summary>
    /// Drops both the alt state and the cooldown stamp, so a reused id starts as not in alt buffer
    /// with no rate limit.
    /// </summary>
    public void Forget(Guid sessionId)
    {
        _inAltBuffer.Remove(sessionId);
        _lastRestart.Remove(sessionId);
    }

    public void Clear()
    {
        _inAltBuffer.Clear();
        _lastRestart.Clear();
    }
}
