namespace GardaBex.Core.Notifications;

/// <summary>
/// Swappable forwarding wrapper around <see cref="ISoundCueService"/>.
/// </summary>
public interface ISoundCueServiceContainer : ISoundCueService
{
    /// <summary>Replaces the inner service.</summary>
    void SetInner(ISoundCueService inner);
}
