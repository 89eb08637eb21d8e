using GardaBex.Core.Notifications;
using Serilog;

namespace GardaBex.Sound;

/// <summary>The app's audio-output coordinator. Tracks the saved choice vs the actually active device,
/// listens for endpoint changes, and switches by rebuilding the cue service. Fail-safe: a failed build
/// keeps the current output and raises <see cref="BuildFailed"/>.</summary>
public sealed class AudioOutputCoordinator : IAudioOutputController, IDisposable
{
    /// <summary>
    /// Implementations of these interfaces are supplied by the caller and are never created or
    /// disposed here, apart from the cue services built through _serviceFactory.
    /// </summary>
    private readonly IAudioDeviceCatalog _catalog;
    private readonly ISoundCueServiceContainer _container;
    private readonly Func<string?, ISoundCueService> _serviceFactory;
    private readonly IAudioDeviceNotificationSource _notifications;
    private readonly ILogger _logger;
    private readonly TimeSpan _debounce;
    /// <summary>
    /// This is null when the debounce is zero. Every use of it must be null-checked.
    /// </summary>
    private readonly Timer? _debounceTimer;

    /// <summary>Transient output for the Settings "Test sound" — built on the chosen device and disposed
    /// after the tone finishes (~1 s), so toggling Test sound rapidly doesn't leak one service per click.
    /// Swapped out under <see cref="_testLock"/>, since the timer callback can race Dispose.</summary>
    private ISoundCueService? _transientTest;
    private Timer? _transientTestTimer;

    /// <summary>The output currently feeding the live router. Used by Dispose to release the actual service.</summary>
    private ISoundCueService? _current;

    /// <summary>
    /// This is needed because a first apply with no saved device and no endpoints has desiredId ==
    /// ActiveDeviceId == null. Without this flag no service would ever be built.
    /// </summary>
    private bool _initialized;                              // has at least one successful build happened?
    /// <summary>
    /// These are volatile because device callbacks and the timer thread read them outside
    /// _applyLock.
    /// </summary>
    private volatile bool _quiesced;
    private volatile bool _disposed;
    private readonly object _applyLock = new(); // serializes apply; the timer may fire on another thread
    private readonly object _testLock = new();   // guards the transient test tone (click / timer thread / dispose)

    public AudioOutputCoordinator(
        IAudioDeviceCatalog catalog,
        ISoundCueServiceContainer container,
        Func<string?, ISoundCueService> serviceFactory,
        IAudioDeviceNotificationSource notifications,
        ILogger logger,
        TimeSpan? debounce = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(serviceFactory);
        ArgumentNullException.ThrowIfNull(notifications);
        ArgumentNullException.ThrowIfNull(logger);
        _catalog = catalog;
        _container = container;
        _serviceFactory = serviceFactory;
        _notifications = notifications;
        _logger = logger.ForContext<AudioOutputCoordinator>();
        // With the default of 300 ms, a burst of change events settles into one apply 300 ms after
        // the last event.
        _debounce = debounce ?? TimeSpan.FromMilliseconds(300);
        // The timer callback never lets an exception escape — SafeApply() already swallows apply failures.
        // With debounce = TimeSpan.Zero no timer is created and device changes are applied inline instead.
        if (_debounce > TimeSpan.Zero)
        {
            // The timer is created disarmed. OnDevicesChanged arms it for one shot at a time.
            _debounceTimer = new Timer(_ => SafeApply(), state: null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        // Subscribing here means events can arrive before BringUp. Each such event only applies
        // with SavedDeviceId still null.
        _notifications.DevicesChanged += OnDevicesChanged;
    }

    public string? SavedDeviceId { get; private set; }
    public string? ActiveDeviceId { get; private set; }
    public AudioEndpoint? ActiveEndpoint { get; private set; }
    public string? ActiveDeviceName => ActiveEndpoint?.FriendlyName;

    // IAudioOutputController
    public IReadOnlyList<AudioOutputDeviceOption> GetDevices() =>    // every active render endpoint as a connected-device option
        _catalog.GetRenderEndpoints()
            .Select(e => new AudioOutputDeviceOption(e.Id, e.FriendlyName, e.IsDefault))
            .ToList();
    /// <summary>User picked a device from the Settings dropdown. Re-resolve with <paramref name="deviceId"/>
    /// as the saved choice. "System default" passes <c>null</c>. Fail-safe — never throws.</summary>
    public void Switch(string? deviceId) => SwitchTo(deviceId);

    /// <summary>Plays a short tone on <paramref name="deviceId"/> at the caller-supplied master volume so
    /// the user can audition the chosen output without touching any saved state (e.g. Settings "Test sound").</summary>
    public void PlayTestCue(string? deviceId, int masterVolume)
    {
        _logger.Information("Audio: Test tone requested on device {DeviceId} at master {Master}.", deviceId ?? "(system default)", masterVolume);
        // Each click builds a fresh service on the selected device. Dispose any prior transient first,
        // then schedule the new one's disposal shortly after the tone finishes.
        DisposeTransientTest();
        ISoundCueService? probe = null;
        try
        {
            // The probe is built straight from the factory and is never published to _container.
            // The live router's output stays untouched.
            probe = _serviceFactory(deviceId);
            probe.PlayTestTone(masterVolume);
            // Dispose the probe one second later, so rapid clicks keep at most one probe in flight.
            var disposer = new Timer(_ => DisposeTransientTest(), null, TimeSpan.FromMilliseconds(1000), Timeout.InfiniteTimeSpan);
            lock (_testLock)
            {
                _transientTest = probe;
                _transientTestTimer = disposer;
            }
            // From here on, the probe's owner is _transientTest. Clearing the local keeps the
            // catch block from disposing a service that is already published.
            probe = null; // ownership transferred — don't double-dispose
        }
        catch (Exception ex)
        {
            (probe as IDisposable)?.Dispose();
            _logger.Warning(ex, "Audio: test tone on {DeviceId} failed.", deviceId);
            BuildFailed?.Invoke(this, "Couldn't play a test tone on the selected device. It may be unavailable.");
        }
    }

    private void DisposeTransientTest()
    {
        // The fields are taken and cleared under the lock, but disposed outside it. A slow Dispose
        // then never blocks a click or the timer thread.
        ISoundCueService? svc;
        Timer? timer;
        lock (_testLock)
        {
            svc = _transientTest;
            timer = _transientTestTimer;
            _transientTest = null;
            _transientTestTimer = null;
        }
        try { (svc as IDisposable)?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "Audio: disposing transient test output threw."); }
        // The timer can be disposed from inside its own callback. That only stops further firings,
        // and this one-shot timer has none left anyway.
        timer?.Dispose();
    }

    /// <summary>
    /// This is false whenever no device is saved, because "system default" never counts as a
    /// fallback. It is true when the saved ID differs from the resolved one, including when the
    /// resolved one is null.
    /// </summary>
    public bool IsFallbackActive => SavedDeviceId is not null && !string.Equals(SavedDeviceId, ActiveDeviceId, StringComparison.Ordinal);
    public event EventHandler? StateChanged;   // raised after each apply — UI marshals
    public event EventHandler<string>? BuildFailed;  // user-facing message when building an output fails

    /// <summary>Resolves the saved device (falling back to the system default), builds the service, and
    /// switches the container — a wiring-only setting, safe to call at startup before Settings opens.</summary>
    public void BringUp(string? savedDeviceId)
    {
        // The saved ID is stored before applying. If that apply fails, the saved choice is still
        // recorded while ActiveDeviceId keeps the old value, so IsFallbackActive reports the
        // mismatch.
        SavedDeviceId = savedDeviceId;
        SafeApply();
    }
    /// <summary>User picked a device from Settings: re-resolve with it (wiring only). Fail-safe.</summary>
    public void SwitchTo(string? savedDeviceId)
    {
        SavedDeviceId = savedDeviceId;   // persistence is the CALLER's job; this coordinator doesn't write settings
        SafeApply();
    }

    /// <summary>App-exit teardown: ignore further device-change callbacks. Does NOT dispose the inner output.</summary>
    public void Quiesce()
    {
        _quiesced = true;
        // Unsubscribing and disarming the timer stop new applies. A callback already inside
        // ApplyCurrentState is blocked by the _quiesced check under _applyLock.
        _notifications.DevicesChanged -= OnDevicesChanged;
        _debounceTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    // Debounced entry from the notification source — coalesces an unplug+default-change burst into one re-resolve.
    private void OnDevicesChanged(object? sender, EventArgs e)
    {
        if (_quiesced || _disposed) return;
        // Each new event re-arms the one-shot timer. This pushes the apply out by another
        // _debounce rather than queuing a second one.
        if (_debounceTimer is null) SafeApply();
        else _debounceTimer.Change(_debounce, Timeout.InfiniteTimeSpan);
    }

    // Wraps ApplyCurrentState so a thrown exception can't crash the COM callback thread OR the timer thread,
    // and the app keeps the current output.
    private void SafeApply()
    {
        try { ApplyCurrentState(); }
        catch (Exception ex) { _logger.Warning(ex, "Audio: applying device state threw; keeping current output."); }
    }

    private void ApplyCurrentState()
    {
        lock (_applyLock)
        {
            // This is checked again inside the lock because the timer can fire after Quiesce or
            // Dispose has set the flags.
            if (_disposed || _quiesced) return;
            // Each apply takes a fresh snapshot of the endpoints and the default. The choice and
            // ActiveEndpoint both derive from this same snapshot.
            var endpoints = _catalog.GetRenderEndpoints();
            var def = _catalog.GetDefaultEndpoint();
            var desiredId = ComputeDesiredActive(SavedDeviceId, endpoints, def);
            // Comparison is ordinal, so endpoint IDs that differ only in case count as different
            // devices.
            if (!_initialized || !string.Equals(desiredId, ActiveDeviceId, StringComparison.Ordinal))
                Rebuild(desiredId, endpoints, def);
            // Raise on every pass — not just after an actual Rebuild — so subscribers learn the device
            // list was re-enumerated even when the output device didn't change.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Rebuild(string? desiredId, IReadOnlyList<AudioEndpoint> endpoints, AudioEndpoint? def)
    {
        // Phase 1 — build the NEW service first. If that throws, nothing has changed: the container still holds
        // the old output and ActiveDeviceId is still the old one. Only after the build succeeds do we switch
        // the container and release the old service.
        ISoundCueService newSvc;
        try { newSvc = _serviceFactory(desiredId); }
        catch (Exception ex)
        {
            // The name is looked up only for the message. If the endpoint is gone, a generic
            // phrase is used instead.
            var newDevName = EndpointFor(desiredId, endpoints, def)?.FriendlyName ?? "the selected device";
            _logger.Warning(ex, "Audio: building output for {DeviceId} failed; keeping current output.", desiredId);
            BuildFailed?.Invoke(this, "Couldn't switch the notification sound to " + newDevName + ". Keeping the current output device.");
            return;  // observable state (ActiveDeviceId etc.) intentionally NOT advanced
        }

        // Phase 2 — make the new service LIVE first (container rooted to it), THEN dispose the old one,
        // so cues routed through the container never reach the disposed old output.
        var oldSvc = _current;
        // The container must point at the new service before _current changes and before the old
        // service is disposed. Cues in flight then never land on a disposed output.
        _container.SetInner(newSvc);     // publish the live service
        _current = newSvc;
        ActiveDeviceId = desiredId;
        // For a null or unlisted desiredId this records the default endpoint, so ActiveDeviceName
        // shows the device actually playing.
        ActiveEndpoint = EndpointFor(desiredId, endpoints, def);
        _initialized = true;

        if (oldSvc is IDisposable d)
            try { d.Dispose(); } catch (Exception ex) { _logger.Debug(ex, "Audio: disposing the previous cue service threw; ignoring."); }
    }

    private static AudioEndpoint? EndpointFor(string? id, IReadOnlyList<AudioEndpoint> endpoints, AudioEndpoint? def)
    {
        // A null ID means "system default". An ID absent from the snapshot also maps to the
        // default, which may itself be null.
        if (id is null) return def;
        foreach (var e in endpoints) if (string.Equals(e.Id, id, StringComparison.Ordinal)) return e;
        return def;
    }

    // Testable: saved ID + catalog snapshot → the ID that should be active.
    internal static string? ComputeDesiredActive(string? saved, IReadOnlyList<AudioEndpoint> endpoints, AudioEndpoint? def) =>
        AudioDeviceResolution.Choose(endpoints, def, saved)?.Id;

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so device callbacks and a firing timer return early while
        // teardown runs.
        _disposed = true;
        Quiesce();                       // also stops further debounced rebuilds
        _debounceTimer?.Dispose();
        DisposeTransientTest();          // drop any in-flight Settings-test tone's probe service
        // Teardown takes _applyLock so it cannot dispose _current while a Rebuild is swapping it.
        lock (_applyLock)
        {
            if (_current is IDisposable d)
                try { d.Dispose(); } catch (Exception ex) { _logger.Debug(ex, "Audio: disposing the cue service at shutdown threw; ignoring."); }
            _current = null;
        }
    }
}
