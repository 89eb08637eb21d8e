using GardaBex.Core.Notifications;

namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments requesting a finish notification of a given kind for
/// a <see cref="Session"/>.
/// </summary>
public sealed class SessionFinishNotificationRequestedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for <paramref name="session"/> with the notification <paramref name="kind"/>.</summary>
    public SessionFinishNotificationRequestedEventArgs(Session session, FinishNotificationKind kind)
    {
        // The kind is stored as given; which notification it triggers is up to the subscriber.
        Session = session;
        Kind = kind;
    }

    /// <summary>The session the notification is about.</summary>
    public Session Session { get; }

    /// <summary>The kind of finish notification requested.</summary>
    public FinishNotificationKind Kind { get; }
}
