using GardaBex.Core;
using GardaBex.UI.Board;
using Serilog;

namespace GardaBex.UI.Terminal;

public sealed class ContextRouter : IContextRouter, IDisposable
{
    private readonly IClock _clock;
    private readonly Func<Guid, SessionCardViewModel?> _sessionLookup;
    private readonly ILogger _logger;
    private readonly IDispatcher _dispatcher;
    private readonly TimeSpan _silenceDuration;

    private readonly Dictionary<Guid, System.Threading.Timer> _silenceTimers = new();
    private readonly object _lock = new();
    private bool _disposed;

    public ContextRouter(
        IClock clock,
        Func<Guid, SessionCardViewModel?> sessionLookup,
        ILogger logger,
        IDispatcher dispatcher,
        TimeSpan silenceDuration = default)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(sessionLookup);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _clock = clock;
        _sessionLookup = sessionLookup;
        _logger = logger;
        _dispatcher = dispatcher;
        // A zero duration is indistinguishable from an omitted one, so passing TimeSpan.Zero also
        // yields the ten-second default.
        _silenceDuration = silenceDuration == default ? TimeSpan.FromSeconds(10) : silenceDuration;
    }

    public void OnContextMessage(Guid sessionId, double percent, long used, long total)
    {
        var viewModel = _sessionLookup(sessionId);
        // Unknown sessions start no silence timer, so a late message for a removed session cannot
        // later mark anything stale.
        if (viewModel is null)
        {
            _logger.Debug("Context message for unknown session {SessionId}", sessionId);
            return;
        }

        // Cost messages arrive every ~2s while Claude Code is running. Without this guard each one
        // would still re-enqueue the setters, so the UI rebuilt context bar, context label and card
        // live region even when nothing had changed. Only the genuine no-change case is skipped:
        // while the values are flagged stale, an identical reading has to fall through so it clears
        // the flag, otherwise a re-reactivated session could stay stuck on a dimmed zero bar.
        if (!viewModel.IsContextStale
            && viewModel.ContextPercent == percent
            && viewModel.ContextTokensUsed == used
            && viewModel.ContextTokensTotal == total)
        {
            // Even an unchanged reading proves the session is alive, so the stale countdown still
            // restarts.
            ResetSilenceTimer(sessionId, viewModel);
            return;
        }

        viewModel.SetContextValues(percent, used, total);
        ResetSilenceTimer(sessionId, viewModel);
    }

    private void ResetSilenceTimer(Guid sessionId, SessionCardViewModel viewModel)
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            // Reusing the existing timer avoids allocating one per message; Change restarts the
            // one-shot countdown from now.
            if (_silenceTimers.TryGetValue(sessionId, out var existing))
            {
                existing.Change(_silenceDuration, System.Threading.Timeout.InfiniteTimeSpan);
                return;
            }

            // One-shot timer: infinite period means it fires once, and the callback then removes
            // it so the next message creates a new one.
            var timer = new System.Threading.Timer(_ => OnSilenceTimeout(sessionId), null, _silenceDuration, System.Threading.Timeout.InfiniteTimeSpan);
            _silenceTimers[sessionId] = timer;
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread, so the view-model update is hopped onto the dispatcher and the
    /// session is looked up again in case it was removed.
    /// </summary>
    private void OnSilenceTimeout(Guid sessionId)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var viewModel = _sessionLookup(sessionId);
            viewModel?.SetContextStale();
        });

        // The timer is removed after firing, so a message arriving later creates a fresh timer
        // rather than rearming a disposed one.
        lock (_lock)
        {
            if (_silenceTimers.TryGetValue(sessionId, out var timer))
            {
                timer.Dispose();
                _silenceTimers.Remove(sessionId);
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Setting the flag under the lock stops ResetSilenceTimer from creating timers after
            // disposal.
            _disposed = true;

            foreach (var timer in _silenceTimers.Values)
                timer.Dispose();
            _silenceTimers.Clear();
        }
    }
}
