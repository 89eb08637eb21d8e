using System.Collections.Generic;
using GardaBex.Persistence.Models;
using Serilog;

namespace GardaBex.Persistence;

/// <summary>
/// Concrete <see cref="ISettingsStore"/> backed by a single JSON file inside
/// <c>%LOCALAPPDATA%\Ixberix-Data</c>. Thin subclass of <see cref="JsonStore{T}"/>
/// specialised for the <see cref="Settings"/> shape.
/// </summary>
public sealed class JsonSettingsStore : JsonStore<Settings>, ISettingsStore
{
    /// <summary>
    /// Constructs a store bound to today's
    /// <c>%LOCALAPPDATA%\Ixberix-Data\settings.json</c>.
    /// </summary>
    public JsonSettingsStore(IFileSystem fileSystem, ILogger logger)
        : this(PersistencePaths.SettingsFilePath, fileSystem, logger)
    {
    }

    /// <summary>
    /// Constructs a store bound to an explicit file path. Used by tests and the
    /// legacy-data migration seam.
    /// </summary>
    public JsonSettingsStore(string path, IFileSystem fileSystem, ILogger logger)
        : base(path, fileSystem, logger)
    {
    }

    /// <inheritdoc />
    protected override Settings CreateDefault() => Settings.Default;

    /// <inheritdoc />
    protected override Settings PostProcess(Settings value)
    {
        // Clamp warning/critical thresholds to [0, 200000]. Negative values
        // would mute the warning state forever; values beyond the 200k
        // context window are unreachable and would mute the meter
        // permanently in the opposite direction. Clamped
        // values are logged so a hand-edited JSON file surfaces in the log.
        var cm = value.ContextMeter;
        // Clamping is independent per field; a warning above the critical threshold is not
        // reordered here.
        var warningClamped = Math.Clamp(cm.WarningTokens, 0, 200000);
        var criticalClamped = Math.Clamp(cm.CriticalTokens, 0, 200000);

        var contextMeterClamped = false;
        if (warningClamped != cm.WarningTokens)
        {
            Logger.Information(
                "Settings: ContextMeter.WarningTokens clamped from {From} to {To}.",
                cm.WarningTokens,
                warningClamped);
            contextMeterClamped = true;
        }
        if (criticalClamped != cm.CriticalTokens)
        {
            Logger.Information(
                "Settings: ContextMeter.CriticalTokens clamped from {From} to {To}.",
                cm.CriticalTokens,
                criticalClamped);
            contextMeterClamped = true;
        }

        // Clamp terminal appearance fields (font size + line height) into
        // their UI slider ranges. Hand-edited settings.json or a stale slider
        // value would otherwise reach the terminal at runtime. Diagnostic log
        // per clamped field — same pattern as the ContextMeter clamps above.
        var fontSizeClamped = Math.Clamp(value.TerminalFontSize, 10, 24);
        // Line height is a double, so the inequality check below compares exact values; values
        // already in range pass through unchanged.
        var lineHeightClamped = Math.Clamp(value.TerminalLineHeight, 1.0, 1.5);

        var terminalFontSizeClamped = fontSizeClamped != value.TerminalFontSize;
        var terminalLineHeightClamped = lineHeightClamped != value.TerminalLineHeight;
        if (terminalFontSizeClamped)
        {
            Logger.Information(
                "Settings: TerminalFontSize clamped from {From} to {To}.",
                value.TerminalFontSize,
                fontSizeClamped);
        }
        if (terminalLineHeightClamped)
        {
            Logger.Information(
                "Settings: TerminalLineHeight clamped from {From} to {To}.",
                value.TerminalLineHeight,
                lineHeightClamped);
        }

        // The original instance is returned when nothing changed, which UpdateAsync relies on to
        // skip a disk write via reference equality.
        var result = value;
        if (contextMeterClamped)
        {
            // Both thresholds are written back even if only one moved; the other keeps its
            // original value because it was already in range.
            result = result with
            {
                ContextMeter = cm with
                {
                    WarningTokens = warningClamped,
                    CriticalTokens = criticalClamped,
                },
            };
        }
        if (terminalFontSizeClamped || terminalLineHeightClamped)
        {
            result = result with
            {
                TerminalFontSize = fontSizeClamped,
                TerminalLineHeight = lineHeightClamped,
            };
        }

        // Normalise SkinTweaks to the immutable empty singleton when the
        // stored value is null *or* an empty dictionary. Both shapes mean "no
        // per-skin overrides", and downstream bindings can rely on
        // reference equality against EmptySkinTweaks.
        if (result.SkinTweaks is null || result.SkinTweaks.Count == 0)
        {
            // A non-empty dictionary is kept as loaded; only the empty and null shapes are
            // replaced by the singleton.
            if (!ReferenceEquals(result.SkinTweaks, Settings.EmptySkinTweaks))
                result = result with { SkinTweaks = Settings.EmptySkinTweaks };
        }

        // Clamp + normalise the sound-audio fields. Mirrors the
        // ContextMeter / Terminal clamp pattern above: hand-edited or stale
        // settings.json values are pinned into their documented ranges.
        var soundMasterClamped = Math.Clamp(result.SoundMasterVolume, 0, 100);
        // Sound fields read from the running result, not the input value, so the earlier
        // replacements are not lost.
        if (soundMasterClamped != result.SoundMasterVolume)
        {
            Logger.Information(
                "Settings: SoundMasterVolume clamped from {From} to {To}.",
                result.SoundMasterVolume,
                soundMasterClamped);
            result = result with { SoundMasterVolume = soundMasterClamped };
        }

        var turnEndClamped = Math.Clamp(result.TurnEndMinSeconds, 0, 120);
        if (turnEndClamped != result.TurnEndMinSeconds)
        {
            Logger.Information(
                "Settings: TurnEndMinSeconds clamped from {From} to {To}.",
                result.TurnEndMinSeconds,
                turnEndClamped);
            result = result with { TurnEndMinSeconds = turnEndClamped };
        }

        // The sanitiser returns the input instance when nothing changed, so a new record is built
        // only on a real change.
        var cleanedSkinSounds = SanitiseSkinSoundVolumes(result.SkinSoundVolumes);
        if (!ReferenceEquals(cleanedSkinSounds, result.SkinSoundVolumes))
            result = result with { SkinSoundVolumes = cleanedSkinSounds };

        // Normalise the shell preference fields:
        //   (a) ShellCommand is stored trimmed; a null or whitespace value
        //       falls back to Default so callers always see a usable value.
        //   (b) ShellCommands: if a hand-edit or schema drift left it null,
        //       normalise to the empty array so callers can iterate without
        //       null-checks.
        var shellCommandTrimmed = result.ShellCommand?.Trim() ?? string.Empty;
        // A whitespace-only command such as "   " trims to empty and so falls back to the default
        // command.
        if (shellCommandTrimmed.Length == 0)
            shellCommandTrimmed = Settings.Default.ShellCommand;
        // The ordinal comparison also catches a null stored value, because the trimmed text is
        // never null.
        if (!string.Equals(shellCommandTrimmed, result.ShellCommand, StringComparison.Ordinal))
            result = result with { ShellCommand = shellCommandTrimmed };

        if (result.ShellCommands is null)
            result = result with { ShellCommands = Array.Empty<SavedShellCommand>() };

        return result;
    }

    /// <summary>
    /// Validates and clamps the per-skin sound volumes overlay. Drops unknown inner
    /// keys (logging each), clamps surviving values to [0, 100], and collapses the
    /// shape to the inert <see cref="Settings.EmptySkinSoundVolumes"/> singleton
    /// when empty / all-null inputs are encountered.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>>
        SanitiseSkinSoundVolumes(IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>>? raw)
    {
        // Null and empty both collapse to the shared empty singleton.
        if (raw is null || raw.Count == 0)
            return Settings.EmptySkinSoundVolumes;

        var changed = false;
        var cleanedOuter = new Dictionary<string, IReadOnlyDictionary<string, int>>(StringComparer.Ordinal);

        foreach (var (skinId, innerMap) in raw)
        {
            // A skin with no volumes is dropped, and the change flag makes sure the cleaned copy
            // is returned.
            if (innerMap is null || innerMap.Count == 0)
            {
                changed = true;
                continue;
            }

            var cleanedInner = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var (soundKey, volume) in innerMap)
            {
                // Key matching is ordinal and case-sensitive, so "Turn-End" counts as unknown and
                // is dropped.
                if (!AllowedSoundKeys.Contains(soundKey))
                {
                    Logger.Information(
                        "Settings: SkinSoundVolumes[{Skin}] dropped unknown key {Key}.",
                        skinId, soundKey);
                    changed = true;
                    continue;
                }

                var clamped = Math.Clamp(volume, 0, 100);
                if (clamped != volume)
                {
                    Logger.Information(
                        "Settings: SkinSoundVolumes[{Skin}][{Key}] clamped from {From} to {To}.",
                        skinId, soundKey, volume, clamped);
                    changed = true;
                }
                // A kept key stores its clamped value; for example 150 becomes 100 and -5 becomes
                // 0.
                cleanedInner[soundKey] = clamped;
            }

            // A skin whose keys were all unknown ends up empty and is removed rather than kept as
            // an empty map.
            if (cleanedInner.Count > 0)
                cleanedOuter[skinId] = cleanedInner;
            else
                changed = true;
        }

        // If every skin was dropped, the empty singleton is returned in place of an empty new
        // dictionary.
        if (cleanedOuter.Count == 0)
            return Settings.EmptySkinSoundVolumes;

        // The raw instance is returned when every entry survived unchanged, keeping reference
        // equality for callers.
        return changed ? cleanedOuter : raw;
    }

    /// <summary>
    /// The three sound-event keys accepted in the per-skin volume overlay;
    /// the persistence layer drops any other key so a schema drift can't
    /// sneak through.
    /// </summary>
    private static readonly HashSet<string> AllowedSoundKeys = new(StringComparer.Ordinal)
    {
        "turn-end",
        "permission-gate",
        "errored",
    };
}
