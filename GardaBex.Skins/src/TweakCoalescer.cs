using System.Collections.Immutable;
using System.Text.Json;

namespace GardaBex.Skins;

/// <summary>
/// Pure last-write-wins trailing-edge coalescer for tweak edits. Every tweak value is fed through it;
/// the coalescer folds high-frequency edits (slider drag) into ONE pending object and posts at most once
/// per <see cref="WindowMs"/>. Discrete tweaks (toggle/segment/color) go through the same submit path,
/// so their feel is bounded by the same window.
///
/// Deterministic and state-free apart from the pending window — testable without any IO. The caller's
/// timer calls <see cref="DrainPending"/> when due, which keeps the window-boundary decision in one place.
/// </summary>
public sealed class TweakCoalescer
{
    private readonly long _windowMs;
    private Dictionary<string, JsonElement>? _pending;
    private long _earliestNextPostMs = long.MinValue;

    /// <summary>Constructs a coalescer that merges edits posted within <paramref name="windowMs"/> ms of
    /// each other into a single post (0 disables coalescing — every submit posts).</summary>
    public TweakCoalescer(int windowMs)
    {
        if (windowMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowMs), "Window must be non-negative.");
        }

        _windowMs = windowMs;
    }

    /// <summary>The configured coalescing window in milliseconds.</summary>
    public int WindowMs => (int)_windowMs;

    /// <summary>True when a pending batch of edits would be posted by the next due
    /// <see cref="DrainPending"/> call (i.e. there is something to flush after the window elapses).</summary>
    public bool HasPending => _pending is { Count: > 0 };

    /// <summary>The time (in the caller's millisecond clock) at which the next flush is permitted, or
    /// <see cref="long.MinValue"/> when nothing has been posted yet. The caller can derive its timer's
    /// next-fire delay from this plus "now"; the coalescer itself owns the window-boundary decision.</summary>
    public long EarliestNextPostMs => _earliestNextPostMs;

    /// <summary>Submits a batch of tweak edits at time <paramref name="nowMs"/>. Outside an active
    /// window the batch (merged with any pending edits) is returned immediately as a single object, and
    /// the next window opens at <paramref name="nowMs"/> + <see cref="WindowMs"/>. Inside an active window
    /// the edits are folded into the pending object and the return is null — the caller waits for
    /// <see cref="DrainPending"/>.</summary>
    public ImmutableDictionary<string, JsonElement>? Submit(IReadOnlyDictionary<string, JsonElement> edits, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(edits);

        // With long.MinValue as the start value, the first submit is always due. A zero window
        // leaves every later submit due as well, since nowMs >= nowMs.
        if (nowMs >= _earliestNextPostMs)
        {
            // This submit is immediately due — never allocate the pending dictionary in the steady
            // (quiet-gap) state. Build the batch from the incoming edits, folding them on top of any
            // pending edits when some already exist.
            ImmutableDictionary<string, JsonElement> immediate;
            // On the quiet path nothing pending is touched and no dictionary is allocated. The
            // incoming edits become the batch as they are.
            if (_pending is null || _pending.Count == 0)
            {
                immediate = edits.ToImmutableDictionary(StringComparer.Ordinal);
            }
            else
            {
                // New edits overwrite pending ones per key, so a due submit reflects the most
                // recent value of each tweak. Example: pending {a:1}, edits {a:2,b:3} gives
                // {a:2,b:3}.
                foreach (var kv in edits)
                {
                    _pending[kv.Key] = kv.Value;
                }

                immediate = _pending.ToImmutableDictionary(StringComparer.Ordinal);
                _pending = null;
            }

            // Opens the window from the post time, not the window edge. Example: window 100 and a
            // post at 1050 blocks until 1150.
            _earliestNextPostMs = nowMs + _windowMs;
            return immediate;
        }

        // The pending dictionary is created lazily here, only when an edit actually lands inside
        // an active window.
        _pending ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var kv in edits)
        {
            // Last write per key wins — a later edit to the same tweak simply replaces the earlier
            // pending value, so the eventual post reflects the user's most recent intent.
            _pending[kv.Key] = kv.Value;
        }

        return null;
    }

    /// <summary>Drains the pending edits (if any) at time <paramref name="nowMs"/>. Returns null when
    /// either nothing is pending or the window has not yet elapsed (the caller keeps its timer running
    /// until this returns non-null). On a successful drain the next window opens at
    /// <paramref name="nowMs"/> + <see cref="WindowMs"/>.</summary>
    public ImmutableDictionary<string, JsonElement>? DrainPending(long nowMs)
    {
        // The drain is refused inside the window even when edits are pending, so the caller's
        // timer can fire early without breaking the rate limit.
        if (_pending is null || _pending.Count == 0 || nowMs < _earliestNextPostMs)
        {
            return null;
        }

        // Snapshots into an immutable copy before clearing, so the returned batch stays unaffected
        // by later submits.
        var drained = _pending.ToImmutableDictionary(StringComparer.Ordinal);
        _pending = null;
        // A drain restarts the window just as an immediate post does, so drains and posts are
        // spaced at least WindowMs apart.
        _earliestNextPostMs = nowMs + _windowMs;
        return drained;
    }
}
