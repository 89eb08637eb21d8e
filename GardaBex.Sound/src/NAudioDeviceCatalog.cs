using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Serilog;

namespace GardaBex.Sound;

/// <summary>NAudio <c>MMDeviceEnumerator</c>-backed <see cref="IAudioDeviceCatalog"/>. Enumeration and lookup
/// calls are guarded and return null / what was collected on failure rather than throwing — a device
/// just being unplugged mid-enumeration, or running on a box without CoreAudio, must not crash.
///
/// <para>Owns the single enumerator for the app — the same one
/// <see cref="MMNotificationClientAdapter"/> registers its callback with (through
/// <see cref="RegisterNotificationClient"/>/<see cref="UnregisterNotificationClient"/>). Disposing this
/// catalog tears that enumerator down, so it should be disposed after the coordinator and the notification
/// adapter (whose <see cref="IDisposable.Dispose"/> is what unregisters its callback).</para></summary>
public sealed class NAudioDeviceCatalog : IAudioDeviceCatalog, IDisposable
{
    // Created in the initializer (not the ctor body) so the readonly field is definitively assigned.
    private readonly MMDeviceEnumerator _enumerator = new();
    /// <summary>
    /// The catalog never throws from its enumeration or lookup methods. Callers treat an empty list
    /// or null as "no device".
    /// </summary>
    private readonly ILogger _logger;
    private bool _disposed;

    public NAudioDeviceCatalog(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<NAudioDeviceCatalog>();
    }

    public IReadOnlyList<AudioEndpoint> GetRenderEndpoints()
    {
        var result = new List<AudioEndpoint>();
        // The default is read once, before enumerating, so IsDefault is computed against a single
        // ID. If there is no default, no endpoint is marked as default.
        var defaultId = TryGetDefaultId();
        try
        {
            // Only Active endpoints are listed. Disabled, unplugged and not-present devices never
            // appear, so a saved ID for them falls back.
            var collection = _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            foreach (var device in collection)
            {
                try
                {
                    // Each MMDevice is disposed right after its ID and name are copied. Only plain
                    // records leave this method.
                    result.Add(new AudioEndpoint(device.ID, device.FriendlyName, string.Equals(device.ID, defaultId, StringComparison.Ordinal)));
                }
                finally { device.Dispose(); }
            }
        }
        catch (Exception ex)
        {
            // A partial failure returns the endpoints collected before the throw, not an empty
            // list.
            _logger.Warning(ex, "Audio: enumerating render endpoints failed; returning what was collected.");
        }
        return result;
    }

    public AudioEndpoint? GetDefaultEndpoint()
    {
        try
        {
            // (Render, Multimedia) default endpoint.
            using var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // IsDefault is true by construction here. This record may also be missing from
            // GetRenderEndpoints if the two COM calls race.
            return new AudioEndpoint(device.ID, device.FriendlyName, true);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Audio: no default render endpoint available.");
            return null;
        }
    }

    /// <summary>The raw <see cref="MMDevice"/> for <paramref name="id"/> (caller disposes), or
    /// null when that endpoint can't be opened (e.g. unplugged mid-resolution).</summary>
    public MMDevice? OpenDevice(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // A null return means the ID is unknown or the device is gone. The caller owns and
        // disposes a non-null result.
        try { return _enumerator.GetDevice(id); }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Audio: could not open render device {DeviceId}.", id);
            return null;
        }
    }

    /// <summary>Registers an NAudio <see cref="IMMNotificationClient"/> on this catalog's enumerator.
    /// Used by <see cref="MMNotificationClientAdapter"/> instead of creating/registering its own enumerator.</summary>
    public void RegisterNotificationClient(IMMNotificationClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        // This is unguarded, unlike the unregister path, so a registration failure reaches the
        // caller.
        _enumerator.RegisterEndpointNotificationCallback(client);
    }

    /// <summary>Guarded counterpart to <see cref="RegisterNotificationClient"/> — an unregister failure
    /// during app exit must not throw.</summary>
    public void UnregisterNotificationClient(IMMNotificationClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        try { _enumerator.UnregisterEndpointNotificationCallback(client); }
        catch (Exception ex) { _logger.Debug(ex, "Audio: unregistering notification client threw; ignoring during shutdown."); }
    }

    // Guarded: there may be no default endpoint, or the COM call may fail; neither should surface.
    private string? TryGetDefaultId()
    {
        try
        {
            using var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.ID;
        }
        catch { return null; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Release the single enumerator — the notification adapter's Dispose (which unregisters its
        // callback) should already have run by now.
        _enumerator.Dispose();
    }
}
