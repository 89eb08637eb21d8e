/*
 * No-op notification service; every call returns without doing anything.
 */
namespace GardaBex.Core.Notifications;

public sealed class NullNotificationService : INotificationService
{
    public void NotifyFinish(Session session, FinishNotificationKind kind) { }

    public void ClearAll() { }
}
