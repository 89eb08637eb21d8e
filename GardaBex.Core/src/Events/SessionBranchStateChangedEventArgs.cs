namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments for changes of a session's branch-reconciling and
/// branch-lookup-failed flags. Carries the affected <see cref="Session"/>
/// and both flags.
/// </summary>
public sealed class SessionBranchStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="session">The session whose flag set changed.</param>
    /// <param name="reconciling">True while the session's branch is being reconciled.</param>
    /// <param name="lookupFailed">True when the branch lookup failed.</param>
    public SessionBranchStateChangedEventArgs(Session session, bool reconciling, bool lookupFailed)
    {
        // Both flags are sent together, so a subscriber gets the full icon state from one event,
        // even when only one flag changed.
        Session = session;
        Reconciling = reconciling;
        LookupFailed = lookupFailed;
    }

    /// <summary>The session whose per-card status icon may need to update.</summary>
    public Session Session { get; }

    /// <summary>True while the session's branch is being reconciled.</summary>
    public bool Reconciling { get; }

    /// <summary>True when the branch lookup failed.</summary>
    public bool LookupFailed { get; }
}
