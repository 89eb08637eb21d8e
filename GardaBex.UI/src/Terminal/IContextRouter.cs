namespace GardaBex.UI.Terminal;

/// <summary>
/// Receives the parsed context-percent messages that the terminal view observes
/// for a session.
/// </summary>
public interface IContextRouter
{
    /// <summary>
    /// Forwards a context-percent message's parsed values (percent used, used/total
    /// tokens) for a session.
    /// </summary>
    void OnContextMessage(Guid sessionId, double percent, long used, long total);
}
