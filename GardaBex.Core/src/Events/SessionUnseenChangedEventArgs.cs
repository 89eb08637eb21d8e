namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> whose unseen flag
/// just changed.
/// </summary>
public sealed class SessionUnseenChangedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for the changed <paramref name="session"/> with the new unseen state.</summary>
    public SessionUnseenChangedEventArgs(Session session, bool isUnseen)
    {
        // The flag is the new state, not a toggle, so duplicate events are harmless.
        Session = session;
        IsUnseen = isUnseen;
    }

    /// <summary>The session whose unseen state changed.</summary>
    public Session Session { get; }

    /// <summary>True when the session is now unseen; false when it has been acknowledged.</summary>
    public bool IsUnseen { get; }
}
