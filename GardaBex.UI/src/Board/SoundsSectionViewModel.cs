/*
 * Backs an audio settings section in two halves. Apply clamps the master volume, builds one slider
 * per sound the active skin defines in a fixed kind order, and sets aside other skins' overrides,
 * which BuildUpdatedSkinSoundVolumes later merges with the current slider values. Each slider
 * flags itself as capped when its volume exceeds the master volume, and the flag is re-evaluated
 * when either value changes. The device list is rebuilt from an attached audio controller on
 * attach, on request and on each controller StateChanged event, with a system-default entry always
 * first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using GardaBex.Core.Notifications;
using GardaBex.Persistence;
using GardaBex.Skins;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Serilog;

namespace GardaBex.UI.Board;

/// <summary>
/// Audio settings section: master volume, per-sound override sliders for the active skin, output
/// device list + test cue.
/// </summary>
public sealed partial class SoundsSectionViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _activeSkinHasNoSounds;

    /// <summary>
    /// Null until AttachAudio and after DetachAudio; device enumeration and the test cue do nothing
    /// while it is null.
    /// </summary>
    private IAudioOutputController? _audio;

    /// <summary>
    /// Used only to move StateChanged handling onto its thread; when null, the refresh runs on
    /// whichever thread raised the event.
    /// </summary>
    private IDispatcher? _dispatcher;

    [ObservableProperty]
    private int _masterVolume = 70;

    /// <summary>
    /// Overrides for every skin except the active one, kept so that saving the active skin's
    /// sliders does not drop other skins' entries.
    /// </summary>
    private Dictionary<string, IReadOnlyDictionary<string, int>> _inactiveSkinVolumes =
        new(StringComparer.Ordinal);

    public SoundsSectionViewModel()
    {
        PerSoundSliders = new ObservableCollection<SoundSliderItem>();
        Devices = new ObservableCollection<AudioDeviceItem>();
    }

    public string? ActiveSkinId { get; private set; }

    public ObservableCollection<SoundSliderItem> PerSoundSliders { get; }

    /// <summary>
    /// Populates the master volume and the per-sound sliders for the active skin's sounds.
    /// </summary>
    public void Apply(LoadedSkin? activeSkin, Persistence.Models.Settings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Out-of-range stored values are pulled into 0–100, e.g. 130 shows as 100.
        MasterVolume = Math.Clamp(settings.SoundMasterVolume, 0, 100);

        ActiveSkinId = activeSkin?.Manifest.Id;
        PerSoundSliders.Clear();
        _inactiveSkinVolumes = new Dictionary<string, IReadOnlyDictionary<string, int>>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, IReadOnlyDictionary<string, int>> pair in settings.SkinSoundVolumes)
        {
            // When ActiveSkinId is null, no key matches it, so every entry is kept aside.
            if (!string.Equals(pair.Key, ActiveSkinId, StringComparison.Ordinal))
            {
                _inactiveSkinVolumes[pair.Key] = pair.Value;
            }
        }

        // No skin leaves the flag false, while a loaded skin without sounds sets it true; in both
        // cases the sliders stay empty.
        if (activeSkin is null || activeSkin.Sounds.IsEmpty)
        {
            ActiveSkinHasNoSounds = activeSkin is not null;

            return;
        }

        ActiveSkinHasNoSounds = false;

        // A missing entry for the active skin gives an empty map, so each of its sliders starts at
        // 100.
        IReadOnlyDictionary<string, int>? volumes = settings.SkinSoundVolumes
            .TryGetValue(activeSkin.Manifest.Id, out IReadOnlyDictionary<string, int>? v)
            ? v
            : new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (FinishNotificationKind kind in OrderedKinds())
        {
            if (!activeSkin.Sounds.TryGetValue(kind, out LoadedSkinSound sound))
            {
                continue;
            }

            string key = SkinManifestValidator.SoundKindToKey(kind);
            // A stored 150 becomes 100, and a sound with no stored key also starts at 100.
            int level = volumes.TryGetValue(key, out int x)
                ? Math.Clamp(x, 0, 100)
                : 100;
            string fileName = Path.GetFileName(sound.AbsolutePath);

            PerSoundSliders.Add(new SoundSliderItem(this, kind, key, sound.Label, fileName, level));
        }

        // Sliders receive their volume through the backing field, so their volume-change hook
        // never ran; the capped flags are computed here instead.
        RefreshCappedHints();
    }

    /// <summary>
    /// Settings dictionary with the active skin's overrides replaced by the current sliders. The
    /// active skin has no entry when it has no sliders.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> BuildUpdatedSkinSoundVolumes()
    {
        Dictionary<string, IReadOnlyDictionary<string, int>> next =
            new(_inactiveSkinVolumes, StringComparer.Ordinal);

        // Without a skin or sliders, the active skin gets no entry at all, because the kept-aside
        // map excludes it, so saving then removes its earlier overrides.
        if (ActiveSkinId is not null && PerSoundSliders.Count > 0)
        {
            Dictionary<string, int> forActive = new(StringComparer.Ordinal);
            foreach (SoundSliderItem slider in PerSoundSliders)
            {
                // Clamped again because the view can set Volume freely.
                forActive[slider.Key] = Math.Clamp(slider.Volume, 0, 100);
            }

            next[ActiveSkinId] = forActive;
        }

        return next;
    }

    internal void RefreshCappedHints()
    {
        foreach (SoundSliderItem slider in PerSoundSliders)
        {
            slider.UpdateCapped(MasterVolume);
        }
    }

    /// <summary>
    /// Fixes the slider order; a kind not yielded here never gets a slider.
    /// </summary>
    private static IEnumerable<FinishNotificationKind> OrderedKinds()
    {
        yield return FinishNotificationKind.TurnEnd;
        yield return FinishNotificationKind.Errored;
        yield return FinishNotificationKind.PermissionGate;
    }

    partial void OnMasterVolumeChanged(int value)
    {
        RefreshCappedHints();
    }

    // ---------------------------------------------------------------- devices

    public ObservableCollection<AudioDeviceItem> Devices { get; }

    /// <summary>
    /// Null means the system default entry, whose Id is null.
    /// </summary>
    public string? SelectedDeviceId => SelectedDevice?.Id;

    [ObservableProperty]
    private AudioDeviceItem? _selectedDevice;

    [ObservableProperty]
    private string? _fallbackNote;

    public bool HasFallbackNote => FallbackNote is not null;

    partial void OnFallbackNoteChanged(string? value) => OnPropertyChanged(nameof(HasFallbackNote));

    /// <summary>Wires the live output controller and dispatcher used for StateChanged marshaling.</summary>
    public void AttachAudio(IAudioOutputController audio, IDispatcher dispatcher)
    {
        _audio = audio;
        _dispatcher = dispatcher;
        if (audio is not null)
        {
            audio.StateChanged += OnAudioStateChanged;
        }

        // Fills the list at once instead of waiting for the first StateChanged.
        RefreshDevices();
    }

    /// <summary>Unsubscribes and drops the audio controller reference.</summary>
    public void DetachAudio()
    {
        if (_audio is not null)
        {
            _audio.StateChanged -= OnAudioStateChanged;
        }

        // The Devices list keeps its last contents until the next refresh.
        _audio = null;
    }

    /// <summary>Plays the test cue on the selected device at master volume. Does not persist.</summary>
    public void TestSelectedDevice()
    {
        _audio?.PlayTestCue(SelectedDeviceId, MasterVolume);
    }

    /// <summary>Re-enumerates the audio output devices.</summary>
    public void RefreshDeviceList()
    {
        RefreshDevices();
    }

    private void OnAudioStateChanged(object? sender, EventArgs e)
    {
        // Events from another thread are queued onto the dispatcher before the bound collection is
        // touched; the TryEnqueue result is discarded, so a rejected enqueue skips that refresh.
        if (_dispatcher is not null && !_dispatcher.HasThreadAccess)
        {
            _ = _dispatcher.TryEnqueue(RefreshDevices);
            return;
        }

        RefreshDevices();
    }

    private void RefreshDevices()
    {
        // Read before Clear because the rebuild makes new item instances; the current pick wins,
        // then the controller's saved device.
        string? selectedId = SelectedDevice?.Id ?? _audio?.SavedDeviceId;
        Devices.Clear();
        Devices.Add(AudioDeviceItem.SystemDefault);
        if (_audio is not null)
        {
            foreach (AudioOutputDeviceOption device in _audio.GetDevices())
            {
                Devices.Add(new AudioDeviceItem(device.Id, device.FriendlyName));
            }
        }

        AudioDeviceItem? match = null;
        foreach (AudioDeviceItem item in Devices)
        {
            // Ordinal Id match; a null selectedId matches the system default entry.
            if (string.Equals(item.Id, selectedId, StringComparison.Ordinal))
            {
                match = item;
                break;
            }
        }

        // A pinned device that vanished from the enumeration falls back to the system default at
        // index 0.
        SelectedDevice = match ?? Devices[0];
        // The note is shown only while the controller reports it is substituting another device
        // for the pinned one.
        FallbackNote = _audio is not null && _audio.IsFallbackActive
            ? $"Pinned device unavailable — using {_audio.ActiveDeviceName} until it reconnects."
            : null;
    }
}

public sealed class AudioDeviceItem
{
    public AudioDeviceItem(string? id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string? Id { get; }

    public string DisplayName { get; }

    /// <summary>
    /// One shared instance with a null Id, placed first in every rebuilt Devices list.
    /// </summary>
    public static AudioDeviceItem SystemDefault { get; } = new(null, "System default");
}

/// <summary>One per-sound override row.</summary>
public sealed partial class SoundSliderItem : ObservableObject
{
    private readonly SoundsSectionViewModel _owner;

    [ObservableProperty]
    private int _volume;

    [ObservableProperty]
    private bool _isCappedByMaster;

    public SoundSliderItem(
        SoundsSectionViewModel owner,
        FinishNotificationKind kind,
        string key,
        string label,
        string fileName,
        int volume)
    {
        _owner = owner;
        Kind = kind;
        Key = key;
        Label = label;
        FileName = fileName;
        // Setting the field raises no notification and evaluates no cap; the owner's
        // RefreshCappedHints does that after construction.
        _volume = volume;
    }

    public FinishNotificationKind Kind { get; }

    public string Key { get; }

    public string Label { get; }

    public string FileName { get; }

    public Visibility CappedHintVisibility => IsCappedByMaster
        ? Visibility.Visible
        : Visibility.Collapsed;

    internal void UpdateCapped(int masterVolume)
    {
        // Strict comparison: volume 80 with master 70 is capped, while 70 with master 70 is not.
        IsCappedByMaster = Volume > masterVolume;
    }

    partial void OnVolumeChanged(int value)
    {
        UpdateCapped(_owner.MasterVolume);
    }

    /// <summary>
    /// CappedHintVisibility is derived, so the view is told it changed too.
    /// </summary>
    partial void OnIsCappedByMasterChanged(bool value) => OnPropertyChanged(nameof(CappedHintVisibility));
}
