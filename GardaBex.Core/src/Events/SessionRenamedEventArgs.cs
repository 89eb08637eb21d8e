namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> whose name just
/// changed. The previous name is included so subscribers can announce the
/// transition without reading stale state.
/// </summary>
public sealed class SessionRenamedEventArgs : EventArgs
{
    /// <summary> Constructs the event args for <paramref name="session"/> with the old and new names.</summary>
    public SessionRenamedEventArgs(Session session, string oldName, string newName)
    {
        // Neither name is checked, so the old and new names may be equal.
        Session = session;
        OldName = oldName;
        NewName = newName;
    }

    /// <summary>The session whose name changed.</summary>
    public Session Session { get; }

    /// <summary>The name the session had before the rename.</summary>
    public string OldName { get; }

    /// <summary>The new name now in effect.</summary>
    public string NewName { get; }
}
