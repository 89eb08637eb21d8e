namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> whose status
/// changed. The old and new statuses are included so subscribers can
/// access both values without re-reading the session object.
/// </summary>
public sealed class SessionStatusChangedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for the changed <paramref name="session"/> with the old and new statuses.</summary>
    public SessionStatusChangedEventArgs(Session session, SessionStatus oldStatus, SessionStatus newStatus)
    {
        // The old and new statuses are stored as given; nothing here checks that they differ.
        Session = session;
        OldStatus = oldStatus;
        NewStatus = newStatus;
    }

    /// <summary>The session whose status changed.</summary>
    public Session Session { get; }

    /// <summary>The status the session had before this transition.</summary>
    public SessionStatus OldStatus { get; }

    /// <summary>The status the session now has.</summary>
    public SessionStatus NewStatus { get; }
}
