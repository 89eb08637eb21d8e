namespace GardaBex.Core.Usage;

/// <summary>
/// Swappable forwarding wrapper around <see cref="IUsageProbeService"/>.
/// Same role as <see cref="Notifications.INotificationServiceContainer"/>.
/// </summary>
public interface IUsageProbeServiceContainer : IUsageProbeService
{
    /// <summary>Replaces the inner <see cref="IUsageProbeService"/> with
    /// <paramref name="inner"/>.</summary>
    void SetInner(IUsageProbeService inner);
}
