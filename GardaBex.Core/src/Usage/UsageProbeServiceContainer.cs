namespace GardaBex.Core.Usage;

/// <summary>
/// The mechanism behind <see cref="IUsageProbeServiceContainer"/>: forwards
/// <see cref="SnapshotChanged"/> from a swappable inner instance (starting as
/// <see cref="NullUsageProbeService"/>) so one long-lived subscriber keeps
/// working across a mid-run inner swap without ever resubscribing.
/// Callers obtain <see cref="IUsageProbeServiceContainer"/> from DI and call
/// <see cref="SetInner"/> to swap in the real <see cref="UsageProbeService"/>.
/// It is a pure forwarding mechanism with no probe semantics of its own.
/// </summary>
public sealed class UsageProbeServiceContainer : IUsageProbeServiceContainer
{
    // Every read of the inner instance and the swap happen under the same lock;
    // call-throughs capture the inner instance under the lock and invoke it outside.
    private readonly object _lock = new();
    /// <summary>
    /// Starts as the null service, so reads and Start/Stop work before any SetInner call.
    /// </summary>
    private IUsageProbeService _inner = new NullUsageProbeService();

    /// <inheritdoc />
    public event Action<UsageSnapshot>? SnapshotChanged;

    /// <inheritdoc />
    public UsageSnapshot? CurrentSnapshot
    {
        // Reads through to the current inner each time; no snapshot is cached here.
        get { lock (_lock) return _inner.CurrentSnapshot; }
    }

    /// <inheritdoc />
    public void SetInner(IUsageProbeService inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        IUsageProbeService previous;
        lock (_lock)
        {
            previous = _inner;
            // Swapped under the lock, but subscriptions change outside it so handler code never
            // runs while the lock is held.
            _inner = inner;
        }
        // Unsubscribing the old inner stops a replaced instance from still raising events through
        // this container.
        previous.SnapshotChanged -= OnInnerSnapshotChanged;
        inner.SnapshotChanged += OnInnerSnapshotChanged;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct)
    {
        IUsageProbeService inner;
        lock (_lock)
        {
            inner = _inner;
        }
        // Invoked outside the lock; a concurrent swap may mean this call reaches the instance that
        // was just replaced.
        return inner.StartAsync(ct);
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct)
    {
        IUsageProbeService inner;
        lock (_lock)
        {
            inner = _inner;
        }
        return inner.StopAsync(ct);
    }

    /// <summary>Subscribed to whichever inner instance is currently active.</summary>
    private void OnInnerSnapshotChanged(UsageSnapshot snapshot)
        => SnapshotChanged?.Invoke(snapshot);
}
