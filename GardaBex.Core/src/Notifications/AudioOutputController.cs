using GardaBex.ConPty;

namespace GardaBex.Core.Notifications;

/// <summary>
/// One audio-output endpoint: the render-endpoint id, a human-readable name,
/// and whether this endpoint is the Windows-default device.
/// </summary>
/// <param name="Id">Render-endpoint id.</param>
/// <param name="FriendlyName">Human-readable device name.</param>
/// <param name="IsDefault">True when this endpoint is the Windows-default playback device.</param>
public sealed record AudioOutputDeviceOption(
    string Id,
    string FriendlyName,
    bool IsDefault);

/// <summary>
/// Owns the user-selected sound-cue playback device: enumerates the render
/// endpoints, holds the saved choice, reports the endpoint in use, and plays
/// a test cue on a named endpoint. The empty string stands for the
/// Windows-default device.
/// </summary>
public interface IAudioOutputController
{
    /// <summary>Lists the available render endpoints.</summary>
    IReadOnlyList<AudioOutputDeviceOption> GetDevices();

    /// <summary>
    /// Selects a new render endpoint for subsequent sound-cue playback.
    /// </summary>
    /// <param name="deviceId">Render-endpoint id from <see cref="GetDevices"/>.</param>
    void Switch(string deviceId);

    /// <summary>
    /// The last user-selected render-endpoint id; empty means the Windows-default device.
    /// </summary>
    string SavedDeviceId { get; }

    /// <summary>
    /// The render-endpoint id in use; empty means the Windows-default device.
    /// </summary>
    string ActiveDeviceId { get; }

    /// <summary>
    /// Human-readable name of the endpoint in use.
    /// </summary>
    string ActiveDeviceName { get; }

    /// <summary>Raised whenever the saved/active device state changes.</summary>
    event EventHandler StateChanged;

    /// <summary>
    /// True when playback has fallen back from the saved device.
    /// </summary>
    bool IsFallbackActive { get; }

    /// <summary>Plays a test cue on the given device.</summary>
    void PlayTestCue(string deviceId, int masterVolume);
}
