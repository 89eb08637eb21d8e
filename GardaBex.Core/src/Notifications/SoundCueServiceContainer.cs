/*
 * Forwards sound cue calls to an inner service that SetInner can swap at any time; until then the
 * no-op service receives them.
 */
namespace GardaBex.Core.Notifications;

public sealed class SoundCueServiceContainer : ISoundCueServiceContainer
{
    private readonly object _lock = new();
    private ISoundCueService _inner = new NullSoundCueService();

    public void SetInner(ISoundCueService inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        // Taking the same lock as the reads below makes a swap visible to calls that start after
        // it.
        lock (_lock)
        {
            _inner = inner;
        }
    }

    public void PlayFinish(Session session, FinishNotificationKind kind)
    {
        ISoundCueService current;
        lock (_lock)
        {
            current = _inner;
        }
        // Called outside the lock, so playback never holds up other calls or SetInner.
        current.PlayFinish(session, kind);
    }

    public void StopForSession(Session session)
    {
        ISoundCueService current;
        lock (_lock)
        {
            current = _inner;
        }
        current.StopForSession(session);
    }

    public void PlayTestTone(int masterVolume)
    {
        ISoundCueService current;
        lock (_lock)
        {
            current = _inner;
        }
        current.PlayTestTone(masterVolume);
    }
}
