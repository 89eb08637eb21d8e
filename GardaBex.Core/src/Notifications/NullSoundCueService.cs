/*
 * No-op sound cue service: all three methods return at once and play nothing.
 */
namespace GardaBex.Core.Notifications;

public sealed class NullSoundCueService : ISoundCueService
{
    public void PlayFinish(Session session, FinishNotificationKind kind) { }

    public void StopForSession(Session session) { }

    public void PlayTestTone(int masterVolume) { }
}
