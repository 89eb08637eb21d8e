namespace GardaBex.Core.Notifications;

/// <summary>
/// Shows the desktop pop-up when a session finishes.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Shows the desktop pop-up for one session finish.
    /// </summary>
    /// <param name="session">The finished session.</param>
    /// <param name="kind">The finish kind; see <see cref="FinishNotificationKind"/>.</param>
    void NotifyFinish(Session session, FinishNotificationKind kind);

    /// <summary>Dismisses all current pop-ups.</summary>
    void ClearAll();
}
