/*
 * Plays finish-notification cues and test tones by attaching sample providers to a shared mixer.
 * For each finish cue it reads the active skin and the settings through the injected delegates,
 * opens the skin's sound file, adapts it to the mixer's sample rate and channel count, and scales
 * it by the resolved volume. The result goes into a slot stored under the session id (test tones
 * use a fresh Guid) and is then attached to the mixer. Slots leave the dictionary when the mixer
 * reports an input ended, when the same session plays again or is stopped, or on Dispose, and
 * whichever path removes a slot disposes it. Dispose also disposes the mixer passed in.
 */
using GardaBex.Skins;
using NAudio.Wave;

namespace GardaBex.Sound;

public sealed class WasapiSoundCueService : GardaBex.Core.Notifications.ISoundCueService, IDisposable
{
    private readonly ISoundMixer _mixer;

    private readonly System.Func<LoadedSkin> _activeSkinProvider;

    private readonly System.Func<GardaBex.Persistence.Models.Settings> _settingsProvider;

    private readonly Serilog.ILogger _logger;

    /// <summary>
    /// Read without a lock by the public play and stop methods; once set, they return without
    /// touching the mixer.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Holds at most one slot per session id, so a new cue for a session replaces the old one; test
    /// tones get unique keys and never collide.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, SessionSlot> _sessionInputs = new();

    public WasapiSoundCueService(ISoundMixer mixer, System.Func<LoadedSkin> activeSkinProvider, System.Func<GardaBex.Persistence.Models.Settings> settingsProvider, Serilog.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(mixer);
        ArgumentNullException.ThrowIfNull(activeSkinProvider);
        ArgumentNullException.ThrowIfNull(settingsProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _mixer = mixer;
        _activeSkinProvider = activeSkinProvider;
        _settingsProvider = settingsProvider;
        _logger = logger.ForContext<WasapiSoundCueService>();

        // Natural completion is reported only through this event, and test-tone slots are removed
        // nowhere else except Dispose.
        _mixer.MixerInputEnded += OnMixerInputEnded;
    }

    private void OnMixerInputEnded(object? sender, NAudio.Wave.SampleProviders.SampleProviderEventArgs e)
    {
        try
        {
            // The dictionary is keyed by Guid, not by provider, so finding the ended input needs a
            // linear scan comparing against the exact provider instance that was attached.
            System.Collections.Generic.KeyValuePair<System.Guid, SessionSlot>? match = null;

            foreach (System.Collections.Generic.KeyValuePair<System.Guid, SessionSlot> kvp in _sessionInputs)
            {
                if (kvp.Value.SampleProvider == e.SampleProvider)
                {
                    match = kvp;

                    break;
                }
            }

            if (match.HasValue)
            {
                System.Collections.Generic.KeyValuePair<System.Guid, SessionSlot> pair = match.GetValueOrDefault();

                // The KeyValuePair overload removes the entry only if the key still maps to this
                // same slot, so a newer cue stored for the session in the meantime is left alone.
                if (_sessionInputs.TryRemove(pair))
                {
                    pair.Value.Dispose();
                }
            }
        }
        catch (System.Exception ex)
        {
            // Exceptions are swallowed so none escape into the mixer code that raised the event.
            _logger.Debug(ex, "Sound: MixerInputEnded cleanup threw; ignoring.");
        }
    }

    public void PlayFinish(GardaBex.Core.Session session, GardaBex.Core.Notifications.FinishNotificationKind kind)
    {
        ArgumentNullException.ThrowIfNull(session);

        if (_disposed)
        {
            return;
        }

        if (!session.NotifyOnFinish)
        {
            return;
        }

        // The new slot is built before the old one is touched, so when no cue can be produced (no
        // skin, no sound for this kind, volume 0, unreadable file) any cue already playing for the
        // session continues.
        SessionSlot? slot = BuildCueSlot(kind, session.Id);

        if (slot is null)
        {
            return;
        }

        if (_sessionInputs.TryRemove(session.Id, out SessionSlot? previous))
        {
            TryRemoveFromMixer(previous);
        }

        // This fails only if another thread stored a slot for the same id between the remove and
        // here; the new slot is then discarded instead of overwriting it.
        if (!_sessionInputs.TryAdd(session.Id, slot))
        {
            slot.Dispose();

            return;
        }

        AddSlotToMixer(session.Id, slot);
    }

    public void PlayTestTone(int masterVolume)
    {
        if (_disposed)
        {
            _logger.Information("Sound: test tone skipped — cue service disposed.");

            return;
        }

        // A value of 150 becomes 100 (Volume 1.0), and -5 becomes 0, which is skipped below.
        int clampedMaster = System.Math.Clamp(masterVolume, 0, 100);

        if (clampedMaster <= 0)
        {
            _logger.Information("Sound: test tone skipped — master volume is 0.");

            return;
        }

        NAudio.Wave.WaveFormat format = _mixer.WaveFormat;

        // The tone is generated directly at the mixer's rate and channel count, so it needs no
        // format adaptation.
        NAudio.Wave.SampleProviders.VolumeSampleProvider volumed = new(
            new TestToneSampleProvider(format.SampleRate, format.Channels, System.TimeSpan.FromMilliseconds(420), 1d)
        )
        {
            Volume = clampedMaster / 100f,
        };

        // A generated tone holds no file, so there is no resource to close.
        SessionSlot slot = new(volumed, resource: null);
        System.Guid key = System.Guid.NewGuid();

        if (!_sessionInputs.TryAdd(key, slot))
        {
            slot.Dispose();

            return;
        }

        AddSlotToMixer(key, slot);

        _logger.Information("Sound: test tone added to the mixer at master volume {Master}.", clampedMaster);
    }

    private SessionSlot? BuildCueSlot(GardaBex.Core.Notifications.FinishNotificationKind kind, System.Guid logKey)
    {
        LoadedSkin? activeSkin;
        GardaBex.Persistence.Models.Settings settings;

        try
        {
            // Both delegates are called for every cue, so skin or settings changes apply from the
            // next cue on.
            activeSkin = _activeSkinProvider();
            settings = _settingsProvider();
        }
        catch (System.Exception ex)
        {
            _logger.Warning(ex, "Sound: active-skin / settings lookup threw; skipping cue.");

            return null;
        }

        if (activeSkin is null)
        {
            return null;
        }

        if (!activeSkin.Sounds.TryGetValue(kind, out LoadedSkinSound? cue))
        {
            return null;
        }

        // Example: master 80 and per-cue 60 give 60 (Volume 0.6); a zero result means the cue is
        // skipped.
        int effectiveVolume = ResolveEffectiveVolume(settings, activeSkin.Manifest.Id, kind);

        if (effectiveVolume <= 0)
        {
            return null;
        }

        NAudio.Wave.AudioFileReader? reader = null;

        try
        {
            reader = new NAudio.Wave.AudioFileReader(cue.AbsolutePath);
        }
        catch (System.Exception ex)
        {
            _logger.Warning(ex, "Sound: failed to open {Path} for cue {Key} kind {Kind}; skipping cue.", cue.AbsolutePath, logKey, kind);

            return null;
        }

        NAudio.Wave.ISampleProvider readerSamples;

        try
        {
            // No slot owns the reader yet, so if adapting fails the reader must be disposed here.
            readerSamples = MatchToMixerFormat(reader.ToSampleProvider(), _mixer.WaveFormat);
        }
        catch (System.Exception ex)
        {
            _logger.Warning(ex, "Sound: failed to adapt {Path} to mixer format; skipping cue.", cue.AbsolutePath);
            reader.Dispose();

            return null;
        }

        NAudio.Wave.SampleProviders.VolumeSampleProvider volumed = new(readerSamples)
        {
            Volume = effectiveVolume / 100f,
        };

        // The slot now owns the reader, and disposing the slot closes the file.
        return new SessionSlot(volumed, reader);
    }

    private void AddSlotToMixer(System.Guid key, SessionSlot slot)
    {
        try
        {
            _mixer.AddMixerInput(slot.SampleProvider);
        }
        catch (System.Exception ex)
        {
            _logger.Warning(ex, "Sound: mixer rejected input for cue {Key}; skipping cue.", key);
            // The entry is dropped so the dictionary holds no slot whose input was never attached.
            _sessionInputs.TryRemove(key, out _);
            slot.Dispose();
        }
    }

    public void StopForSession(GardaBex.Core.Session session)
    {
        ArgumentNullException.ThrowIfNull(session);

        if (_disposed)
        {
            return;
        }

        if (_sessionInputs.TryRemove(session.Id, out SessionSlot? slot))
        {
            TryRemoveFromMixer(slot);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so that play and stop calls arriving during teardown return early.
        _disposed = true;

        foreach (System.Collections.Generic.KeyValuePair<System.Guid, SessionSlot> kvp in _sessionInputs)
        {
            TryRemoveFromMixer(kvp.Value);
        }

        _sessionInputs.Clear();
        // The service disposes the mixer it was given, so the mixer must not be shared with
        // another owner.
        _mixer.Dispose();
    }

    private static int ResolveEffectiveVolume(GardaBex.Persistence.Models.Settings settings, string skinId, GardaBex.Core.Notifications.FinishNotificationKind kind)
    {
        // Example: master 80 with no per-cue entry gives min(80, 100) = 80; an explicit entry of
        // 120 is clamped to 100.
        int master = System.Math.Clamp(settings.SoundMasterVolume, 0, 100);
        int perCue = 100;

        if (settings.SkinSoundVolumes.TryGetValue(skinId, out System.Collections.Generic.IReadOnlyDictionary<string, int>? cueMap) && cueMap.TryGetValue(KindToKey(kind), out int explicitCue))
        {
            perCue = System.Math.Clamp(explicitCue, 0, 100);
        }

        return System.Math.Min(master, perCue);
    }

    internal static string KindToKey(GardaBex.Core.Notifications.FinishNotificationKind kind)
    {
        // These strings are the per-cue keys looked up in the settings' SkinSoundVolumes maps; any
        // other kind falls back to its enum name.
        return kind switch
        {
            GardaBex.Core.Notifications.FinishNotificationKind.TurnEnd => "turn-end",
            GardaBex.Core.Notifications.FinishNotificationKind.PermissionGate => "permission-gate",
            GardaBex.Core.Notifications.FinishNotificationKind.Errored => "errored",
            _ => kind.ToString(),
        };
    }

    private static NAudio.Wave.ISampleProvider MatchToMixerFormat(NAudio.Wave.ISampleProvider input, NAudio.Wave.WaveFormat target)
    {
        NAudio.Wave.ISampleProvider current = input;

        // Resampling runs first; after that, only mono input with a stereo target is widened, and
        // any other channel count passes through unchanged.
        if (current.WaveFormat.SampleRate != target.SampleRate)
        {
            current = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(current, target.SampleRate);
        }

        if (current.WaveFormat.Channels == 1 && target.Channels == 2)
        {
            current = new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(current);
        }

        return current;
    }

    private void TryRemoveFromMixer(SessionSlot slot)
    {
        try
        {
            // The slot is disposed even if the mixer throws here, so its reader is still closed.
            _mixer.RemoveMixerInput(slot.SampleProvider);
        }
        catch (System.Exception ex)
        {
            _logger.Debug(ex, "Sound: mixer remove threw; ignoring (likely already finished).");
        }

        slot.Dispose();
    }

    /// <summary>
    /// Pairs the provider attached to the mixer with the resource it reads from (the file reader),
    /// so both leave the dictionary together.
    /// </summary>
    private sealed class SessionSlot : IDisposable
    {
        public SessionSlot(NAudio.Wave.ISampleProvider sampleProvider, System.IDisposable? resource)
        {
            SampleProvider = sampleProvider;
            Resource = resource;
        }

        public NAudio.Wave.ISampleProvider SampleProvider { get; }

        public System.IDisposable? Resource { get; }

        public void Dispose()
        {
            try
            {
                // Errors from closing the resource are swallowed so the cleanup paths that call
                // this keep going.
                Resource?.Dispose();
            }
            catch
            {
            }
        }
    }
}
