namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> whose
/// rebind-in-flight state changed.
/// </summary>
public sealed class SessionRebindInFlightChangedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for <paramref name="session"/> with the new <paramref name="inFlight"/> state.</summary>
    public SessionRebindInFlightChangedEventArgs(Session session, bool inFlight)
    {
        // The state is carried whole rather than as a toggle, so repeated events stay consistent.
        Session = session;
        InFlight = inFlight;
    }

    /// <summary>The session whose rebind-in-flight state changed.</summary>
    public Session Session { get; }

    /// <summary>True when the state flipped to in-flight; false when it cleared.</summary>
    public bool InFlight { get; }
}
