using NAudio.CoreAudioApi;

namespace GardaBex.Sound;

/// <summary>
/// The output-device seam: enumerates render endpoints, reports the default
/// endpoint and opens an endpoint by id for the mixer.
/// </summary>
public interface IAudioDeviceCatalog
{
    /// <summary>
    /// Lists the output endpoints from which the mixer's device is chosen.
    /// </summary>
    IReadOnlyList<AudioEndpoint> GetRenderEndpoints();

    /// <summary>Null when no endpoint is the default.</summary>
    AudioEndpoint? GetDefaultEndpoint();

    /// <summary>
    /// Open an endpoint for audio by id.
    /// </summary>
    MMDevice OpenDevice(string id);
}

/// <summary>
/// Source of device-topology change notifications.
/// </summary>
public interface IAudioDeviceNotificationSource
{
    /// <summary>
    /// Raised when output devices are added, removed or changed.
    /// </summary>
    event EventHandler? DevicesChanged;
}
