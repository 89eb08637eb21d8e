namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the identifier of the session that was just
/// removed.
/// </summary>
public sealed class SessionRemovedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for the removed <paramref name="sessionId"/>.</summary>
    public SessionRemovedEventArgs(Guid sessionId)
    {
        // Only the id is carried, because the session is no longer held once it has been removed.
        SessionId = sessionId;
    }

    /// <summary>The identifier of the session that was removed.</summary>
    public Guid SessionId { get; }
}
