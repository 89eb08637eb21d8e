namespace GardaBex.Core.Notifications;

/// <summary>
/// Plays the per-kind sound cue for a finished agent session.
/// </summary>
public interface ISoundCueService
{
    /// <summary>Plays the cue for <paramref name="session"/>'s finish.</summary>
    /// <param name="session">The finished session.</param>
    /// <param name="kind">
    /// The finish kind
    /// (<see cref="FinishNotificationKind.TurnEnd"/>,
    /// <see cref="FinishNotificationKind.PermissionGate"/>, or
    /// <see cref="FinishNotificationKind.Errored"/>).
    /// </param>
    void PlayFinish(Session session, FinishNotificationKind kind);

    /// <summary>Stops any cue for <paramref name="session"/>.</summary>
    /// <param name="session">The session whose cue should be stopped.</param>
    void StopForSession(Session session);

    /// <summary>Plays a test tone.</summary>
    void PlayTestTone(int masterVolume);
}
