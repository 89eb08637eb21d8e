namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> whose permission
/// mode changed. The new permission-mode value is included so subscribers
/// can re-render without re-reading the session.
/// </summary>
public sealed class SessionPermissionModeChangedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for <paramref name="session"/> with the new <paramref name="newMode"/>.</summary>
    public SessionPermissionModeChangedEventArgs(Session session, string? newMode)
    {
        // A null mode is passed through, so subscribers must handle an unset value.
        Session = session;
        NewMode = newMode;
    }

    /// <summary>The session whose permission mode changed.</summary>
    public Session Session { get; }

    /// <summary>The new permission-mode value; may be <c>null</c>.</summary>
    public string? NewMode { get; }
}
