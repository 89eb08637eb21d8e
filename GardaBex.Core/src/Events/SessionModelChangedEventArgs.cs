namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> whose model
/// changed. The new model value is included so subscribers can re-render
/// without re-reading the session.
/// </summary>
public sealed class SessionModelChangedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for <paramref name="session"/> with the new <paramref name="newModel"/>.</summary>
    public SessionModelChangedEventArgs(Session session, string? newModel)
    {
        // A null model is passed through, so subscribers must handle an unset value.
        Session = session;
        NewModel = newModel;
    }

    /// <summary>The session whose model changed.</summary>
    public Session Session { get; }

    /// <summary>The new model value; may be <c>null</c>.</summary>
    public string? NewModel { get; }
}
