namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> that was just added.
/// </summary>
public sealed class SessionAddedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for the added <paramref name="session"/>.</summary>
    public SessionAddedEventArgs(Session session)
    {
        // The session is stored as passed; a null is not rejected here.
        Session = session;
    }

    /// <summary>The session that was just added to the manager.</summary>
    public Session Session { get; }
}
