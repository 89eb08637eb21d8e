namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments signalling that the branch lookup for a
/// <see cref="Session"/> failed, with a diagnostic message.
/// </summary>
public sealed class SessionBranchLookupFailedEventArgs : EventArgs
{
    /// <summary>
    /// Constructs the event args. <paramref name="message"/> is
    /// surfaced verbatim to subscribers.
    /// </summary>
    /// <param name="session">The affected session.</param>
    /// <param name="message">Diagnostic describing the failed lookup.</param>
    public SessionBranchLookupFailedEventArgs(Session session, string message)
    {
        // The message is stored unchanged; a null or empty message is not rejected.
        Session = session;
        Message = message;
    }

    /// <summary>The session whose branch could not be looked up.</summary>
    public Session Session { get; }

    /// <summary>
    /// Diagnostic describing the failed lookup.
    /// </summary>
    public string Message { get; }
}
