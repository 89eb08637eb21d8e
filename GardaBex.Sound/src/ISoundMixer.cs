using NAudio.Wave;
using SysEventHandler = System.EventHandler<NAudio.Wave.SampleProviders.SampleProviderEventArgs>;

namespace GardaBex.Sound;

/// <summary>
/// Abstraction over <see cref="NAudio.Wave.SampleProviders.MixingSampleProvider"/>
/// attached to a Wasapi shared-mode output. Production implementation is
/// <see cref="WasapiSoundMixer"/>; tests can inject a fake that records input
/// attach / detach events without touching a real audio device.
/// </summary>
public interface ISoundMixer : IDisposable
{
    /// <summary>Stable output format the mixer was constructed with.</summary>
    WaveFormat WaveFormat { get; }

    /// <summary>Attach a cue's audio sample provider.</summary>
    void AddMixerInput(ISampleProvider input);

    /// <summary>Detach a cue's audio sample provider.</summary>
    void RemoveMixerInput(ISampleProvider input);

    /// <summary>
    /// Fires for each input that finishes naturally.
    /// The cue service subscribes to clean up its per-session bookkeeping.
    /// </summary>
    event SysEventHandler MixerInputEnded;
}
