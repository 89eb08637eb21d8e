using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GardaBex.Persistence.Models;

/// <summary>
/// A user-preferences record with init-only properties. Changes are made by creating a copy with
/// new values, and the copy is compared to the old one to tell whether a save changed anything.
/// Every property has a default, so a settings file that omits a field still produces a usable
/// value.
/// </summary>
public sealed record Settings
{
    /// <summary>
    /// Default empty skin-tweaks dictionary so downstream consumers
    /// never have to null-check before iterating.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> EmptySkinTweaks =
        new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>(StringComparer.Ordinal);

    /// <summary>
    /// Default empty per-skin sound volume dictionary. Keys are skin ids,
    /// values are dictionaries of <c>eventId</c> to volume percent (0–100).
    /// Missing entries fall back to the active skin's default volumes.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> EmptySkinSoundVolumes =
        new Dictionary<string, IReadOnlyDictionary<string, int>>(StringComparer.Ordinal);

    /// <summary>
    /// The application-wide default settings instance. Used by
    /// <c>SettingsStore</c> when no settings file exists, and as the source of
    /// truth for default field values.
    /// </summary>
    public static Settings Default { get; } = new();

    /// <summary>
    /// "auto" is a sentinel value, not a path. It is kept as a string so the file format does not
    /// change when a user later enters a real path.
    /// </summary>
    public string ClaudeExecutablePath { get; init; } = "auto";
    public string GitExecutablePath { get; init; } = "auto";

    /// <summary>
    /// Active shell command — the one new sessions spawn for the "shell"
    /// session type. Matches one of the entries in <see cref="ShellCommands"/>.
    /// </summary>
    public string ShellCommand { get; init; } = "powershell.exe";

    /// <summary>
    /// User-saved shell commands backing the Settings dropdown.
    /// </summary>
    public IReadOnlyList<SavedShellCommand> ShellCommands { get; init; } = System.Array.Empty<SavedShellCommand>();
    public bool AutoCollapseOnWorking { get; init; } = true;

    /// <summary>
    /// When true, the tinted "pending unseen summary" edge + timer-icon
    /// indicator appears on a minimized tile whenever Claude has finished a
    /// turn (or is waiting for a permission decision) that the user hasn't
    /// had a chance to glance at yet. Automatically suppressed while the
    /// board window itself is focused. Default true — the amber glow is
    /// opt-out rather than opt-in, and live-toggleable from the Settings
    /// overlay's "Show 'unseen' indicator" switch. IPC session JSON
    /// <c>hasUnseenSummary</c> tracking runs regardless of this flag so
    /// flipping it on / off mid-flight picks up current state without
    /// waiting for the next Stop event.
    /// </summary>
    public bool ShowUnseenMarker { get; init; } = true;
    /// <summary>
    /// In milliseconds: 3000 means 3 seconds.
    /// </summary>
    public int AutoCollapseDebounceMs { get; init; } = 3000;
    /// <summary>
    /// The tile's width and height in pixels: 240 by 140. RectangleDimensions is a record, so it
    /// compares by value in Equals.
    /// </summary>
    public RectangleDimensions RectangleSize { get; init; } = new(240, 140);
    public int RectangleSpacing { get; init; } = 16;
    public string BoardBackgroundColor { get; init; } = "#1e1e1e";
    /// <summary>
    /// The four status colours are given in the order the StatusColorScheme constructor defines.
    /// Swapping arguments swaps colours without any compile error.
    /// </summary>
    public StatusColorScheme StatusColors { get; init; } = new("#4ade80", "#facc15", "#ef4444", "#737373");
    public bool ConfirmBeforeQuit { get; init; } = true;
    public bool LastSkipPermissionsChoice { get; init; } = false;
    public bool SubmitWithoutCollapseInverted { get; init; } = false;
    public string LogLevel { get; init; } = "Information";
    /// <summary>
    /// A new instance is created per Settings object here, not shared. Equals relies on
    /// ContextMeter's own equality.
    /// </summary>
    public ContextMeterSettings ContextMeter { get; init; } = new ContextMeterSettings();

    // Terminal color theme — persisted so the next launch paints the terminal
    // in the user's chosen colors. Any fonts TerminalView can load via a CSS
    // font-family string in the webview are accepted; ligature support
    // requires a font that ships ligatures (Cascadia Code, Fira Code).
    public string TerminalForeground { get; init; } = "#cccccc";
    public string TerminalBackground { get; init; } = "#1e1e1e";
    public string TerminalFontFamily { get; init; } = "Cascadia Mono, Consolas, monospace";
    public int TerminalFontSize { get; init; } = 15;
    /// <summary>
    /// A multiplier of the font size, not pixels: 1.0 with size 15 gives 15 px lines.
    /// </summary>
    public double TerminalLineHeight { get; init; } = 1.0;

    // Turn-end / minimize notifications — default values for every new
    // session's two per-session toggles. Existing sessions are unaffected when
    // this setting changes; it only seeds new sessions at creation time.
    public bool NotifyOnFinishDefault { get; init; } = false;

    /// <summary>
    /// Minimum turn duration in seconds before the per-session audio cue
    /// fires. Turns shorter than this are silent regardless of the audio
    /// mute toggle. Note: sub-second turns (suspiciously fast) are always
    /// silent regardless of this value.
    /// </summary>
    public int TurnEndMinSeconds { get; init; } = 5;

    /// <summary>
    /// HTTPS endpoint polled on startup and every 6 hours for the
    /// <c>updates.json</c> manifest that drives the in-app update banner.
    /// Users with nonstandard setups can override in <c>settings.json</c>.
    /// </summary>
    public string UpdateFeedUrl { get; init; } = "https://updates.example/updates/";

    /// <summary>
    /// Folder name of the skin currently driving board appearance (under
    /// %LOCALAPPDATA%\GardaBex\skins\&lt;active&gt;). Default: "default" for
    /// the bundled skin. Switch from the Settings overlay skin dropdown or
    /// edit this field directly in settings.json.
    /// </summary>
    public string ActiveSkinId { get; init; } = "default";

    /// <summary>
    /// The addon version (e.g. "board-v1.6.2") that the user already saw / was
    /// prompted about. When the board starts and <see cref="ActiveSkinId"/>
    /// points at a user skin, if the skin ships a board addon (<c>.agba</c> under
    /// <c>%LOCALAPPDATA%\GardaBex\addons\</c>) whose version differs from this
    /// value, the host prompts the user to apply the refreshed addon to the
    /// installed Claude scene. Empty string until the first prompt is
    /// acknowledged; backward-compatible with pre-existing settings.json
    /// (absent field deserializes to "").
    /// </summary>
    public string LastSeenAdvertisedVersion { get; init; } = "";

    /// <summary>
    /// Theme mode: "light" | "auto" | "dark". Baked at launch
    /// via colorScheme emulation so the choice is committed before page load.
    /// </summary>
    public ThemeMode Theme { get; init; }

    /// <summary>
    /// Canned prefix emitted before the comment text on bulk submit (plan-
    /// review "Gather all comments" and review "Gather/Gather + submit").
    /// A single line followed by a blank line then the comments. User-
    /// editable from Settings. Not a one-shot template — the same prefix is
    /// applied every bulk submit.
    /// </summary>
    public string CommentIntro { get; init; } = "Please address these review comments:";

    /// <summary>
    /// Per-skin UI tweaks declared by the active skin's
    /// <c>skin.json</c> under <c>ui_tweaks.*</c>. Outer key is the
    /// skin folder identifier (e.g. "kiddo-s-sledge"); inner key is the
    /// tweak name as declared in the manifest (e.g. "show_down_arrow");
    /// inner value is a raw <see cref="JsonElement"/> preserving the
    /// declared JSON type (bool / number / string).
    /// Shell name-color overrides piggyback on this slot — keyed by
    /// theme name (Dark / Light / VS Code Dark+ / …), value is a hex
    /// color string. Absent entries fall back to the skin's parallel
    /// ShellUiColors entry, then to theme-default foreground.
    /// Backward-compatible with older settings.json (absent field
    /// deserializes to an empty dictionary).
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> SkinTweaks { get; init; } = EmptySkinTweaks;

    // ---- Audio + session-end highlight settings ----

    /// <summary>
    /// Master output volume for the sound engine, 0–100. 70 is an
    /// intentionally tuned "quiet" level — most skin cues are loud
    /// and the broadcast palette benefits from a headroom to mix
    /// multiple cues cleanly.
    /// </summary>
    public int SoundMasterVolume { get; init; } = 70;

    /// <summary>
    /// Per-skin volume overrides. Outer key = skin folder identifier,
    /// inner key = <c>SoundEventId.*</c> constant, value = volume
    /// percent 0–100. Absent entries fall back to the active skin's
    /// <see cref="SoundDefaults"/> via <see cref="SoundVolumeResolver"/>.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> SkinSoundVolumes { get; init; } = EmptySkinSoundVolumes;

    /// <summary>
    /// WASAPI endpoint GUID for the output device cues play through, or
    /// null when the user has not selected one. Falls back to
    /// <c>IMMDeviceEnumerator.GetDefaultAudioEndpoint(eRender, eConsole)</c>
    /// in <c>NAudioSoundEngine</c> when null. Device GUIDs are stable
    /// across reboots as long as the device's USB/audio plug stays the
    /// same; not stable across endpoint re-enumeration (e.g., driver
    /// upgrade).
    /// </summary>
    public string? SoundOutputDeviceId { get; init; }

    /// <summary>
    /// Whether to attach a diagnostic ZIP to the GitHub bug-report issue and
    /// upload it via the Actions relay. Three-state: <c>null</c> = not asked yet
    /// (the app prompts once per install) → the relay is used automatically;
    /// <c>true</c> = always use the relay; <c>false</c> = never. The Settings
    /// checkbox and the in-app prompt both write this.
    /// </summary>
    public bool? SendDiagnosticReports { get; init; }

    /// <summary>
    /// Structural equality for the skin-sound-volumes dictionary. The Settings
    /// record's compiler-generated <c>Equals</c>/<c>GetHashCode</c> treat
    /// dictionary-typed fields by reference, so a save that rebuilds the
    /// nested map with the same values would otherwise read as "unchanged".
    /// Two outer keys are equal if their inner dictionaries contain the same
    /// key→int pairs; values themselves are value types so a deep walk is
    /// straightforward.
    /// </summary>
    public static bool SkinSoundVolumesEqual(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> a,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> b)
    {
        // Same shape as SkinTweaksEqual. Equal outer counts plus every key of a present in b means
        // the key sets are identical. Inner counts are checked for the same reason before the
        // inner walk.
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        foreach (var (skinId, aEvents) in a)
        {
            if (!b.TryGetValue(skinId, out var bEvents)) return false;
            if (aEvents.Count != bEvents.Count) return false;
            foreach (var (evtId, aVol) in aEvents)
            {
                if (!bEvents.TryGetValue(evtId, out var bVol)) return false;
                if (aVol != bVol) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Structural equality for the skin-tweaks dictionary. Compares by
    /// walking nested key/value pairs and comparing JsonElement raw text
    /// (JsonElement doesn't override ==, so we compare GetRawText).
    /// Used by SettingsStore's unchanged-save detection.
    /// </summary>
    public static bool SkinTweaksEqual(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> a,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> b)
    {
        // Checking reference equality first makes comparing a settings instance against the shared
        // EmptySkinTweaks free. The count check lets the loop below look only one way: once the
        // counts match and every key in a is found in b, b has no extra keys.
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        foreach (var (skinId, aTweaks) in a)
        {
            if (!b.TryGetValue(skinId, out var bTweaks)) return false;
            if (aTweaks.Count != bTweaks.Count) return false;
            foreach (var (tweakName, aValue) in aTweaks)
            {
                if (!bTweaks.TryGetValue(tweakName, out var bValue)) return false;
                // Compares the JSON text exactly. Values that are equal but written differently do
                // not match: 1 and 1.0 differ, and so do the same string with different escaping.
                // Such a save counts as a change.
                if (!string.Equals(aValue.GetRawText(), bValue.GetRawText(), StringComparison.Ordinal)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Structural element-wise equality for the shell-commands list so a save
    /// that rebuilds records with the same contents but different references
    /// isn't miscounted as a change.
    /// </summary>
    public static bool ShellCommandsEqual(IReadOnlyList<SavedShellCommand> a, IReadOnlyList<SavedShellCommand> b)
    {
        // Order matters: the same commands in a different order compare unequal. Each element is
        // compared with its own Equals, so the result is only as deep as that type's equality.
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (!a[i].Equals(b[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Hand-written so that the list and dictionary properties compare by content, not by
    /// reference. Every property must appear both here and in GetHashCode (apart from the two
    /// dictionaries, which are left out of the hash). A new property left out of this chain makes a
    /// save that changes only that property read as unchanged.
    /// </summary>
    public bool Equals(Settings? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return ClaudeExecutablePath == other.ClaudeExecutablePath
            && GitExecutablePath == other.GitExecutablePath
            && ShellCommand == other.ShellCommand
            && ShellCommandsEqual(ShellCommands, other.ShellCommands)
            && AutoCollapseOnWorking == other.AutoCollapseOnWorking
            && ShowUnseenMarker == other.ShowUnseenMarker
            && AutoCollapseDebounceMs == other.AutoCollapseDebounceMs
            && RectangleSize == other.RectangleSize
            && RectangleSpacing == other.RectangleSpacing
            && BoardBackgroundColor == other.BoardBackgroundColor
            && StatusColors == other.StatusColors
            && ConfirmBeforeQuit == other.ConfirmBeforeQuit
            && LastSkipPermissionsChoice == other.LastSkipPermissionsChoice
            && SubmitWithoutCollapseInverted == other.SubmitWithoutCollapseInverted
            && LogLevel == other.LogLevel
            && ContextMeter == other.ContextMeter
            && TerminalForeground == other.TerminalForeground
            && TerminalBackground == other.TerminalBackground
            && TerminalFontFamily == other.TerminalFontFamily
            && TerminalFontSize == other.TerminalFontSize
            && TerminalLineHeight == other.TerminalLineHeight
            && NotifyOnFinishDefault == other.NotifyOnFinishDefault
            && TurnEndMinSeconds == other.TurnEndMinSeconds
            && UpdateFeedUrl == other.UpdateFeedUrl
            && ActiveSkinId == other.ActiveSkinId
            && LastSeenAdvertisedVersion == other.LastSeenAdvertisedVersion
            && Theme == other.Theme
            && CommentIntro == other.CommentIntro
            && SkinTweaksEqual(SkinTweaks, other.SkinTweaks)
            && SoundMasterVolume == other.SoundMasterVolume
            && SkinSoundVolumesEqual(SkinSoundVolumes, other.SkinSoundVolumes)
            && SoundOutputDeviceId == other.SoundOutputDeviceId
            && SendDiagnosticReports == other.SendDiagnosticReports;
    }

    /// <summary>
    /// Hashes only the fields that can be hashed by value. The two nested dictionaries are left
    /// out, because their Equals compares by content. Hashing their references would give equal
    /// settings different hash codes. Leaving them out keeps the rule that equal instances hash
    /// equally, at the cost of more collisions between settings that differ only in tweaks or
    /// volumes.
    /// </summary>
    public override int GetHashCode()
    {
        var hc = new HashCode();
        hc.Add(ClaudeExecutablePath);
        hc.Add(GitExecutablePath);
        hc.Add(ShellCommand);
        // The count is mixed in before the elements so that lists that would otherwise hash the
        // same stay apart. The loop adds each element in order, matching the position-by-position
        // comparison in ShellCommandsEqual.
        hc.Add(ShellCommands.Count);
        foreach (var sc in ShellCommands) hc.Add(sc);
        hc.Add(AutoCollapseOnWorking);
        hc.Add(ShowUnseenMarker);
        hc.Add(AutoCollapseDebounceMs);
        hc.Add(RectangleSize);
        hc.Add(RectangleSpacing);
        hc.Add(BoardBackgroundColor);
        hc.Add(StatusColors);
        hc.Add(ConfirmBeforeQuit);
        hc.Add(LastSkipPermissionsChoice);
        hc.Add(SubmitWithoutCollapseInverted);
        hc.Add(LogLevel);
        hc.Add(ContextMeter);
        hc.Add(TerminalForeground);
        hc.Add(TerminalBackground);
        hc.Add(TerminalFontFamily);
        hc.Add(TerminalFontSize);
        hc.Add(TerminalLineHeight);
        hc.Add(NotifyOnFinishDefault);
        hc.Add(TurnEndMinSeconds);
        hc.Add(UpdateFeedUrl);
        hc.Add(ActiveSkinId);
        hc.Add(LastSeenAdvertisedVersion);
        hc.Add(Theme);
        hc.Add(CommentIntro);
        hc.Add(SoundMasterVolume);
        hc.Add(SoundOutputDeviceId);
        hc.Add(SendDiagnosticReports);
        return hc.ToHashCode();
    }
}

/// <summary>
/// A positional record, so two instances with the same width and height are equal and hash the
/// same. This is what lets RectangleSize be compared with == in Equals.
/// </summary>
public sealed record RectangleDimensions(int Width, int Height);
