using NAudio.Wave;

namespace GardaBex.Sound;

/// <summary>
/// Owns a single <see cref="NAudio.Wave.WasapiOut"/> (shared mode, 100 ms
/// latency) feeding a single <see cref="NAudio.Wave.SampleProviders.MixingSampleProvider"/>.
/// Every concurrent finish-notification cue attaches as its own input to the
/// same mixer instance, and WASAPI streams the summed audio.
/// </summary>
/// <remarks>
/// <para>
/// The mixer runs at 48 kHz / stereo float32. Cues at a different sample rate
/// or channel count go through a resampler / channel adapter in the cue
/// service before attach.
/// </para>
/// </remarks>
public sealed class WasapiSoundMixer : ISoundMixer, IDisposable
{
    private readonly NAudio.Wave.WasapiOut _output;

    private readonly NAudio.Wave.SampleProviders.MixingSampleProvider _mixer;

    private readonly NAudio.CoreAudioApi.MMDevice? _device;

    private readonly Serilog.ILogger _logger;

    private bool _disposed;

    public WasapiSoundMixer(Serilog.ILogger logger)
        : this(logger, null, null)
    {
    }

    /// <summary>
    /// Device-aware constructor. <paramref name="deviceId"/> names the render
    /// endpoint to target; <c>null</c> — or an id that no longer resolves —
    /// follows the default endpoint (logging a warning when a requested id
    /// is unavailable). <paramref name="catalog"/> <c>null</c> keeps the
    /// default-endpoint behaviour.
    /// </summary>
    public WasapiSoundMixer(Serilog.ILogger logger, IAudioDeviceCatalog? catalog, string? deviceId)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger.ForContext<WasapiSoundMixer>();

        // ReadFully makes the mixer return silence instead of ending the stream when it has no
        // inputs, so playback keeps running between cues.
        _mixer = new NAudio.Wave.SampleProviders.MixingSampleProvider(
            NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2)
        )
        {
            ReadFully = true,
        };

        NAudio.CoreAudioApi.MMDevice? device = null;

        if (catalog is not null)
        {
            (AudioEndpoint? target, bool fellBack) = ResolveTarget(catalog, deviceId);

            if (fellBack)
            {
                _logger.Warning("Sound: requested output device {DeviceId} is unavailable; falling back to the default device.", deviceId);
            }

            if (target is not null)
            {
                // The opened device is owned by this mixer and disposed along with the output.
                device = catalog.OpenDevice(target.Id);
            }
        }

        _device = device;

        // Without a resolved device, the WasapiOut constructor without a device argument is used,
        // which plays on the system default endpoint.
        _output = _device is null
            ? new NAudio.Wave.WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, useEventSync: true, latency: 100)
            : new NAudio.Wave.WasapiOut(_device, NAudio.CoreAudioApi.AudioClientShareMode.Shared, useEventSync: true, latency: 100);

        // If initialisation or start fails, the output and device are released here because the
        // caller never receives the object to dispose it.
        try
        {
            _output.Init(_mixer, convertTo16Bit: false);
            _output.Play();
        }
        catch
        {
            _output.Dispose();
            _device?.Dispose();

            throw;
        }

        _logger.Information(
            "Sound mixer ready: WasapiOut @ {Rate} Hz, {Channels} ch on {Device}.",
            _mixer.WaveFormat.SampleRate,
            _mixer.WaveFormat.Channels,
            _device?.FriendlyName ?? "system default");
    }

    /// <summary>
    /// Pure device-preference resolution, testable without a real endpoint.
    /// The bool is true when a specific id was requested but isn't the
    /// resolved endpoint (→ fall back, warn).
    /// </summary>
    internal static (AudioEndpoint? Target, bool FellBack) ResolveTarget(IAudioDeviceCatalog catalog, string? deviceId)
    {
        System.Collections.Generic.IReadOnlyList<AudioEndpoint> endpoints = catalog.GetRenderEndpoints();
        AudioEndpoint? defaultEndpoint = catalog.GetDefaultEndpoint();
        AudioEndpoint? target = AudioDeviceResolution.Choose(endpoints, defaultEndpoint, deviceId);

        // An endpoint found by some other route than the requested id counts as a fallback, so the
        // warning is logged.
        bool fellBack = deviceId is not null &&
            (target is null || !string.Equals(target.Id, deviceId, System.StringComparison.Ordinal));

        return (target, fellBack);
    }

    public NAudio.Wave.WaveFormat WaveFormat => _mixer.WaveFormat;

    /// <summary>
    /// Subscriptions are passed straight to the mixing provider, so handlers run on whichever
    /// thread reads the mixer.
    /// </summary>
    public event EventHandler<NAudio.Wave.SampleProviders.SampleProviderEventArgs>? MixerInputEnded
    {
        add => _mixer.MixerInputEnded += value;
        remove => _mixer.MixerInputEnded -= value;
    }

    public void AddMixerInput(NAudio.Wave.ISampleProvider input)
    {
        ArgumentNullException.ThrowIfNull(input);

        _mixer.AddMixerInput(input);
    }

    public void RemoveMixerInput(NAudio.Wave.ISampleProvider input)
    {
        ArgumentNullException.ThrowIfNull(input);

        _mixer.RemoveMixerInput(input);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            // Inputs are detached before the output stops, so no input is read during teardown.
            _mixer.RemoveAllMixerInputs();
            _output.Stop();
            _output.Dispose();
            _device?.Dispose();
        }
        catch (System.Exception ex)
        {
            _logger.Warning(ex, "Sound mixer disposal raised; ignoring.");
        }
    }
}
