namespace GardaBex.Core.Usage;

/// <summary>
/// Polls the agent usage figures and broadcasts the latest <see cref="UsageSnapshot"/>.
/// </summary>
public interface IUsageProbeService
{
    /// <summary>Raised every time a fresh probe replaces the cached snapshot.</summary>
    event Action<UsageSnapshot> SnapshotChanged;

    /// <summary>Latest cached snapshot, or <c>null</c> before the first poll
    /// returns.</summary>
    UsageSnapshot? CurrentSnapshot { get; }

    /// <summary>Starts the poll loop.</summary>
    /// <returns>Task that completes when the loop is running.</returns>
    Task StartAsync(CancellationToken ct);

    /// <summary>Halts the poll loop.</summary>
    Task StopAsync(CancellationToken ct);
}
