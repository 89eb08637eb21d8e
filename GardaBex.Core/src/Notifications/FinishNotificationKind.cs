namespace GardaBex.Core.Notifications;

/// <summary>
/// The category of an agent session's finish; drives the cue and notification
/// selection.
/// </summary>
public enum FinishNotificationKind
{
    /// <summary>
    /// The agent finished a turn and is waiting for its next prompt.
    /// </summary>
    TurnEnd = 0,

    /// <summary>The agent is asking for permission to proceed.</summary>
    PermissionGate = 1,

    /// <summary>The agent reported an error.</summary>
    Errored = 2,
}
