namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the user-visible details of a failed session
/// resume.
/// </summary>
public sealed class SessionResumeFailedEventArgs : EventArgs
{
    /// <summary>Constructs the event args for the failed resume call.</summary>
    /// <param name="sessionId">The identifier of the session whose resume failed.</param>
    /// <param name="sessionName">The session's name at the time of the failure.</param>
    /// <param name="message">Short user-facing message.</param>
    public SessionResumeFailedEventArgs(Guid sessionId, string sessionName, string message)
    {
        // The name and id are captured at the time of failure, so a later rename doesn't change
        // this event.
        SessionId = sessionId;
        SessionName = sessionName;
        Message = message;
    }

    /// <summary>The identifier of the session whose resume failed.</summary>
    public Guid SessionId { get; }

    /// <summary>The session's name at the time of the failure.</summary>
    public string SessionName { get; }

    /// <summary>Short user-facing error message.</summary>
    public string Message { get; }
}
