using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace GardaBex.Sound;

/// <summary>IMMNotificationClient adapter: real OS endpoint churn (device added/removed/state changed, and
/// default changes for (Render, Multimedia)) → one plain <see cref="IAudioDeviceNotificationSource.DevicesChanged"/> event.
/// <para>Callbacks arrive on the enumerator's notification thread; this adapter does no marshalling.</para>
/// <para>Registration goes through the shared <see cref="NAudioDeviceCatalog"/>, so the callback is registered
/// on the same enumerator the catalog enumerates with, and is released on <see cref="Dispose"/>.</para></summary>
public sealed class MMNotificationClientAdapter : IAudioDeviceNotificationSource, IMMNotificationClient, IDisposable
{
    private readonly NAudioDeviceCatalog _catalog;
    private bool _registered;
    private bool _disposed;

    public MMNotificationClientAdapter(NAudioDeviceCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _catalog = catalog;
    }

    public event EventHandler? DevicesChanged;

    // ---- IAudioDeviceNotificationSource ----

    /// <summary>Registers this client for OS endpoint-change callbacks. Idempotent: a second call
    /// does not double-register.</summary>
    public void Register()
    {
        if (_registered) return;
        // Register is called on the caller's thread with no lock. Calling it concurrently from two
        // threads could register twice.
        _catalog.RegisterNotificationClient(this);
        _registered = true;
    }

    // ---- IMMNotificationClient ----

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Raise();

    /// <summary>
    /// Added, removed and state-change events are raised for every device, including capture
    /// devices. The coordinator re-resolves anyway, and an unchanged result costs no rebuild.
    /// </summary>
    public void OnDeviceAdded(string pwstrDeviceId) => Raise();

    public void OnDeviceRemoved(string deviceId) => Raise();

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        // Only the (Render, Multimedia) default matters, because that is the role
        // GetDefaultEndpoint resolves. Changes to communications or capture defaults are ignored.
        if (flow == DataFlow.Render && role == Role.Multimedia)
            Raise();
    }

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
        // No-op — device property changes don't affect which output is used.
    }

    /// <summary>
    /// The event fires on the COM notification thread. Subscribers must not block it, and must
    /// marshal any UI work.
    /// </summary>
    private void Raise() => DevicesChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // An adapter that was never registered has nothing to unregister, so Dispose then only
        // sets the flag.
        if (_registered)
        {
            // Unregister through the shared catalog so it removes this client from the one enumerator COM
            // was actually given; harmless if the app is already tearing the enumerator down.
            _catalog.UnregisterNotificationClient(this);
            _registered = false;
        }
    }
}
