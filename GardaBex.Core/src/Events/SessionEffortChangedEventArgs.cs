namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> whose effort
/// setting changed. The new effort value is included so subscribers can
/// re-render without re-reading the session.
/// </summary>
public sealed class SessionEffortChangedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for <paramref name="session"/> with the new <paramref name="newEffort"/>.</summary>
    public SessionEffortChangedEventArgs(Session session, string? newEffort)
    {
        // A null effort is passed through, so subscribers must handle an unset value.
        Session = session;
        NewEffort = newEffort;
    }

    /// <summary>The session whose effort setting changed.</summary>
    public Session Session { get; }

    /// <summary>The new effort value; may be <c>null</c>.</summary>
    public string? NewEffort { get; }
}
