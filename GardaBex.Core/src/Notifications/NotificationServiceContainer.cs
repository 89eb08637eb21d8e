/*
 * Forwards finish notifications and clear requests to an inner service that SetInner can swap;
 * until it is called, a no-op service receives them.
 */
namespace GardaBex.Core.Notifications;

public sealed class NotificationServiceContainer : INotificationServiceContainer
{
    private readonly object _lock = new();
    private INotificationService _inner = new NullNotificationService();

    public void SetInner(INotificationService inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        lock (_lock) _inner = inner;
    }

    public void NotifyFinish(Session session, FinishNotificationKind kind)
    {
        INotificationService current;
        lock (_lock) current = _inner;
        // The lock only guards reading the reference, so a slow inner call never blocks SetInner.
        current.NotifyFinish(session, kind);
    }

    public void ClearAll()
    {
        INotificationService current;
        lock (_lock) current = _inner;
        current.ClearAll();
    }
}
