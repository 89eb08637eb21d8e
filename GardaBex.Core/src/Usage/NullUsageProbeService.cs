namespace GardaBex.Core.Usage;

/// <summary>
/// A <see cref="IUsageProbeService"/> that never probes and never reports a
/// snapshot — a clearly named, intentional "not probing" seam, mirroring
/// <see cref="NullUpdateService"/>. Used as the default until a real
/// <see cref="UsageProbeService"/> is swapped in, and by tests that must never
/// launch a real <c>claude</c> process or touch a real PTY.
/// Reports <c>null</c> snapshots forever, so any consumer uses its normal
/// no-signal rendering path.
/// </summary>
public sealed class NullUsageProbeService : IUsageProbeService
{
    /// <inheritdoc />
    public event Action<UsageSnapshot>? SnapshotChanged;

    /// <inheritdoc />
    public UsageSnapshot? CurrentSnapshot => null;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
