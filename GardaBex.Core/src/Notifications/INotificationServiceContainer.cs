namespace GardaBex.Core.Notifications;

/// <summary>
/// Swappable forwarding wrapper around <see cref="INotificationService"/>.
/// </summary>
public interface INotificationServiceContainer : INotificationService
{
    /// <summary>Replaces the inner service.</summary>
    void SetInner(INotificationService inner);
}
