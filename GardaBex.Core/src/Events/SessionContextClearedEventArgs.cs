namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments signalling that the context of a <see cref="Session"/>
/// was cleared, with the reason reported by the hook.
/// </summary>
public sealed class SessionContextClearedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for <paramref name="session"/> with the hook-reported <paramref name="reason"/> string.</summary>
    public SessionContextClearedEventArgs(Session session, string reason)
    {
        // The reason string is passed through exactly as the hook payload gave it.
        Session = session;
        Reason = reason;
    }

    /// <summary>The session whose context was cleared.</summary>
    public Session Session { get; }

    /// <summary>
    /// The reason value reported by the hook payload.
    /// </summary>
    public string Reason { get; }
}
