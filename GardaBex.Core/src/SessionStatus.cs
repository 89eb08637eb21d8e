namespace GardaBex.Core;

/// <summary>Lifecycle state of a session.</summary>
public enum SessionStatus
{
    /// <summary>
    /// Numbering is not lifecycle order: Working, Waiting and WaitingForPermission come after
    /// Errored.
    /// </summary>
    Stopped = 0,
    Starting = 1,
    Running = 2,
    Errored = 3,
    Working = 4,
    Waiting = 5,
    WaitingForPermission = 6,
}
