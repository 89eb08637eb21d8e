/*
 * Turns the text of a skin's manifest.json into a validated SkinManifest, or into one Error naming
 * the JSON path that failed. Parse deserializes through the generated SkinManifestDtoContext and
 * then calls Validate. Validate checks the shared fields in a fixed order, then validates tweaks
 * and sounds, and finally branches to ValidateV1 or ValidateV2 depending on the schema string.
 * Every helper follows the Try pattern with an out Error and stops at its first failure, so the
 * order of checks decides which error a broken manifest reports. Passing a folderPath turns on
 * file-system checks for sound and clip files. The only state involved is the static readonly
 * regexes and lookup sets.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.RegularExpressions;
using GardaBex.Core.Notifications;
using NAudio.Wave;

namespace GardaBex.Skins;

/// <summary>
/// Validates the raw bytes of a skin's manifest.json against the gardabex-skin/1
/// schema, producing either a resolved <see cref="SkinManifest"/> or a collected
/// path-qualified error. Validation collects the first error and returns it immediately
/// (rather than aggregating multiple errors) — the card-facing surface
/// (<see cref="SkinManifestResult.Error"/>) is deliberately small.
/// </summary>
public static class SkinManifestValidator
{
    /// <summary>The only schema string the gardabex-skin/1 parser accepts.</summary>
    public const string ExpectedSchema = "gardabex-skin/1";

    /// <summary>The schema string for manifests carrying the per-status <c>states</c> map.</summary>
    public const string ExpectedSchemaV2 = "gardabex-skin/2";

    /// <summary>The fallback value the gardabex-skin/1 parser accepts.</summary>
    public const string DefaultFallback = "default-card";

    /// <summary>The catch-all key allowed in a v2 skin's <c>states</c> map.</summary>
    public const string CatchAllStatus = "*";

    /// <summary>Minimum allowed card dimension, in virtual (LocalBoard) pixels.</summary>
    public const int MinSize = 50;

    /// <summary>Maximum allowed card dimension, in virtual (LocalBoard) pixels.</summary>
    public const int MaxSize = 500;

    /// <summary>
    /// Compared case-insensitively against the result of Path.GetExtension, which includes the
    /// leading dot. So "intro.WEBM" passes, while a name with no extension yields "" and fails.
    /// </summary>
    private static readonly ImmutableHashSet<string> SupportedClipExtensions = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase, [".webm", ".mp4", ".html"]);

    /// <summary>
    /// One or more runs of lowercase letters or digits, joined by single hyphens. "my-skin-2"
    /// matches; "my--skin", "-skin" and "Skin" do not. Used for both the manifest id and tweak
    /// keys.
    /// </summary>
    private static readonly Regex KebabCaseRegex = new(
        @"^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly three dot-separated digit groups, with nothing before or after. "1.2.3" passes,
    /// while "1.2" and "1.2.3-beta" fail.
    /// </summary>
    private static readonly Regex SemverRegex = new(
        @"^\d+\.\d+\.\d+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A '#' followed by exactly six hex digits in either case. "#d97757" passes; "#FFF" and
    /// "#D97757FF" fail.
    /// </summary>
    private static readonly Regex HexColorRegex = new(
        @"^#[0-9a-fA-F]{6}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Built once from SkinStatus.All with ordinal comparison, so a status must match its exact
    /// casing. Used for v1 renders entries and v2 states keys.
    /// </summary>
    private static readonly ImmutableHashSet<string> ValidStatuses =
        SkinStatus.All.ToImmutableHashSet(StringComparer.Ordinal);

    // kind-key → kind map. Single source of truth for sound-key recognition in manifest v1;
    // this is an explicit dictionary rather
    // than a string.Replace round-trip (misspellings like "permission_gate" fall through to
    // the unknown-key branch rather than silently collapsing onto a known kind).
    internal static readonly ImmutableDictionary<string, FinishNotificationKind> SoundKeyToKind =
        ImmutableDictionary.CreateRange(StringComparer.Ordinal,
        [
            new KeyValuePair<string, FinishNotificationKind>("turn-end", FinishNotificationKind.TurnEnd),
            new KeyValuePair<string, FinishNotificationKind>("permission-gate", FinishNotificationKind.PermissionGate),
            new KeyValuePair<string, FinishNotificationKind>("errored", FinishNotificationKind.Errored),
        ]);

    /// <summary>
    /// Parses and validates the manifest JSON in <paramref name="json"/>. Malformed JSON and
    /// an empty document are reported as a typed <see cref="SkinManifestResult.Error"/>;
    /// <paramref name="folderName"/> is needed to enforce the id/folder-name invariant.
    /// Sound and clip files are not checked against the file system.
    /// </summary>
    public static SkinManifestResult Parse(string json, string folderName)
    {
        // A null folderPath turns off every file-system check in TryValidateSounds and
        // TryValidateState. Only the string-level path rules then apply.
        return Parse(json, folderName, folderPath: null);
    }

    /// <summary>
    /// Parses and validates the manifest JSON in <paramref name="json"/>. When
    /// <paramref name="folderPath"/> is given, every sound and clip file must additionally
    /// resolve (with no path traversal out of the skin folder) to a file that exists in the
    /// skin folder; a path escaping the folder is reported as a <see cref="SkinManifestResult.Error"/>.
    /// </summary>
    public static SkinManifestResult Parse(string json, string folderName, string? folderPath)
    {
        // Null arguments throw instead of becoming an Error result. Only problems with the
        // manifest's content are reported as results.
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(folderName);

        SkinManifestDto? dto;
        try
        {
            // Only a JsonException is turned into a result below; any other exception thrown
            // during deserialization propagates to the caller.
            dto = JsonSerializer.Deserialize(json, SkinManifestDtoContext.Default.SkinManifestDto);
        }
        catch (JsonException ex)
        {
            return new SkinManifestResult.Error("(root)", $"manifest.json is not valid JSON: {ex.Message}");
        }

        // Deserialize returns null when the document is the JSON literal null. Text that is not
        // JSON at all takes the catch branch above instead.
        if (dto is null)
        {
            return new SkinManifestResult.Error("(root)", "manifest.json is empty");
        }

        // All field-level rules live in Validate, so tests can reach them without JSON text.
        return Validate(dto, folderName, folderPath);
    }

    // Overload for unit testing — accepts an already-deserialised DTO so tests that
    // only exercise validation logic need not go through JsonSerializer.
    internal static SkinManifestResult Validate(SkinManifestDto dto, string folderName)
    {
        // Like the public Parse overload, this one never touches the file system.
        return Validate(dto, folderName, folderPath: null);
    }

    /// <summary>
    /// Checks run top to bottom and return on the first failure. For example, a manifest with both
    /// a non-kebab id and a width of 600 reports only the id error.
    /// </summary>
    internal static SkinManifestResult Validate(SkinManifestDto dto, string folderName, string? folderPath)
    {
        // Both a missing schema key and an empty string land here, before the version comparison.
        if (string.IsNullOrEmpty(dto.Schema))
        {
            return new SkinManifestResult.Error("schema", "schema is required");
        }

        // The comparison is ordinal, so "Gardabex-skin/1" is rejected. Once the check below
        // passes, exactly one of isV1 and isV2 is true.
        var isV1 = string.Equals(dto.Schema, ExpectedSchema, StringComparison.Ordinal);
        var isV2 = string.Equals(dto.Schema, ExpectedSchemaV2, StringComparison.Ordinal);
        if (!isV1 && !isV2)
        {
            return new SkinManifestResult.Error(
                "schema", $"schema must equal \"{ExpectedSchema}\" or \"{ExpectedSchemaV2}\" (got \"{dto.Schema}\")");
        }

        // A missing id is reported separately from a malformed one, so the regex below never sees
        // null.
        if (string.IsNullOrEmpty(dto.Id))
        {
            return new SkinManifestResult.Error("id", "id is required");
        }

        if (!KebabCaseRegex.IsMatch(dto.Id))
        {
            return new SkinManifestResult.Error("id",
                $"id \"{dto.Id}\" is not kebab-case (lowercase letters, digits, single hyphens)");
        }

        // The regex above already forces the id to be lowercase. The case-insensitive comparison
        // therefore lets id "my-skin" live in a folder named "My-Skin".
        if (!string.Equals(dto.Id, folderName, StringComparison.OrdinalIgnoreCase))
        {
            return new SkinManifestResult.Error("id",
                $"id \"{dto.Id}\" must match the containing folder name \"{folderName}\" (case-insensitive)");
        }

        // Unlike id and version, name uses IsNullOrWhiteSpace, so a value of only spaces is
        // rejected as missing.
        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            return new SkinManifestResult.Error("name", "name is required");
        }

        if (string.IsNullOrEmpty(dto.Version))
        {
            return new SkinManifestResult.Error("version", "version is required");
        }

        // Only reached with a non-empty version, so the message always quotes a real value.
        if (!SemverRegex.IsMatch(dto.Version))
        {
            return new SkinManifestResult.Error("version",
                $"version \"{dto.Version}\" is not MAJOR.MINOR.PATCH");
        }

        // A missing size object and a missing width or height inside it give different paths
        // ("size" versus "size.width").
        if (dto.Size is null)
        {
            return new SkinManifestResult.Error("size", "size is required");
        }

        // The pattern unwraps the nullable width. Both bounds are inclusive: 50 and 500 are
        // accepted, while 49 and 501 are rejected. Width is checked completely before height, so
        // when both are out of range only width is reported.
        if (dto.Size.Width is not { } width)
        {
            return new SkinManifestResult.Error("size.width", "size.width is required");
        }

        if (width < MinSize)
        {
            return new SkinManifestResult.Error("size.width", $"size.width {width} is below minimum of {MinSize}");
        }

        if (width > MaxSize)
        {
            return new SkinManifestResult.Error("size.width", $"size.width {width} exceeds maximum of {MaxSize}");
        }

        // Height follows the same inclusive 50..500 rule as width.
        if (dto.Size.Height is not { } height)
        {
            return new SkinManifestResult.Error("size.height", "size.height is required");
        }

        if (height < MinSize)
        {
            return new SkinManifestResult.Error("size.height", $"size.height {height} is below minimum of {MinSize}");
        }

        if (height > MaxSize)
        {
            return new SkinManifestResult.Error("size.height", $"size.height {height} exceeds maximum of {MaxSize}");
        }

        // Tweaks and sounds are validated the same way for both schema versions, and before the
        // version branch. A v2 manifest that has a bad tweak and a stray renders key reports the
        // tweak.
        if (!TryValidateTweaks(dto.Tweaks, out var tweaks, out var tweakError))
        {
            // When a Try helper returns false its error out value is always set, which is why the
            // null-forgiving operator holds.
            return tweakError!;
        }

        if (!TryValidateSounds(dto.Sounds, folderPath, out var sounds, out var soundError))
        {
            return soundError!;
        }

        // renders-accent-color: optional boolean gating the settings Accent tile.
        // Runs after tweaks/sounds — tweaks/sounds are schema-version-independent,
        // so a v2-only field is parsed here and carried through whichever manifest shape is
        // built below.
        if (dto.RendersAccentColor is { Boolean: null })
        {
            // A key that is present but whose Boolean is null is rejected here. An absent key
            // leaves the wrapper itself null and passes this check.
            return new SkinManifestResult.Error(
                "rendersAccentColor", "rendersAccentColor must be a boolean (true or false)");
        }

        // An absent rendersAccentColor defaults to false.
        var rendersAccentColor = dto.RendersAccentColor?.Boolean ?? false;

        // Width and height are both known to be inside the bounds at this point.
        var size = new SkinSize(width, height);

        // Since the schema check passed, !isV1 means the manifest is gardabex-skin/2.
        if (!isV1)
        {
            return ValidateV2(dto, folderPath, size, tweaks, sounds, rendersAccentColor);
        }

        return ValidateV1(dto, size, tweaks, sounds, rendersAccentColor);
    }

    /// <summary>
    /// For v1, renders is required and must list known, unique statuses, and fallback must be
    /// exactly DefaultFallback. The built manifest carries null States and a null Overlay.
    /// </summary>
    private static SkinManifestResult ValidateV1(
        SkinManifestDto dto,
        SkinSize size,
        ImmutableArray<TweakSchema> tweaks,
        ImmutableDictionary<FinishNotificationKind, SkinManifestSound> sounds,
        bool rendersAccentColor)
    {
        // A missing renders array is an error. An empty array passes the loop below and produces
        // an empty Renders.
        if (dto.Renders is null)
        {
            return new SkinManifestResult.Error("renders", "renders is required");
        }

        var rendersBuilder = ImmutableArray.CreateBuilder<string>(dto.Renders.Count);
        // Each entry is checked for null, then for being a known status, then for duplication, in
        // that order. A status listed twice is reported at its second occurrence.
        var seenStatuses = new HashSet<string>(StringComparer.Ordinal);
        foreach (var status in dto.Renders)
        {
            if (status is null)
            {
                return new SkinManifestResult.Error("renders", "renders contains a null entry");
            }

            if (!ValidStatuses.Contains(status))
            {
                return new SkinManifestResult.Error(
                    "renders", $"renders contains unknown status \"{status}\"; allowed: {string.Join(", ", SkinStatus.All)}");
            }

            if (!seenStatuses.Add(status))
            {
                return new SkinManifestResult.Error("renders", $"renders contains duplicate entry \"{status}\"");
            }

            rendersBuilder.Add(status);
        }

        // A missing or empty fallback is reported as missing. Any other value must match
        // DefaultFallback exactly, using ordinal comparison.
        if (string.IsNullOrEmpty(dto.Fallback))
        {
            return new SkinManifestResult.Error("fallback", "fallback is required");
        }

        if (!string.Equals(dto.Fallback, DefaultFallback, StringComparison.Ordinal))
        {
            return new SkinManifestResult.Error(
                "fallback", $"fallback must equal \"{DefaultFallback}\" (got \"{dto.Fallback}\")");
        }

        // The null-forgiving operators hold because Validate has already rejected a null or empty
        // schema, id, name and version.
        var manifest = new SkinManifest(
            dto.Schema!,
            dto.Id!,
            dto.Name!,
            dto.Version!,
            size,
            rendersBuilder.ToImmutable(),
            dto.Fallback!,
            tweaks,
            sounds,
            States: null,
            Overlay: null,
            RendersAccentColor: rendersAccentColor);
        return new SkinManifestResult.Ok(manifest);
    }

    /// <summary>
    /// For v2, the v1-only keys are rejected, the optional states map and overlay are validated,
    /// and the result is a manifest with empty Renders and Fallback.
    /// </summary>
    private static SkinManifestResult ValidateV2(
        SkinManifestDto dto,
        string? folderPath,
        SkinSize size,
        ImmutableArray<TweakSchema> tweaks,
        ImmutableDictionary<FinishNotificationKind, SkinManifestSound> sounds,
        bool rendersAccentColor)
    {
        // The two v1-only top-level fields, which would otherwise be
        // silently ignored — catch the stray half-migrated document loudly instead.
        if (dto.Renders is not null)
        {
            // Any value, including an empty array, counts as present here.
            return new SkinManifestResult.Error(
                "renders", "renders is not part of the gardabex-skin/2 schema; the keys of states are the status map");
        }

        // The test is "is not null", so even an empty-string fallback is rejected in v2, whereas
        // v1 treats "" as missing.
        if (dto.Fallback is not null)
        {
            return new SkinManifestResult.Error(
                "fallback",
                "fallback is not part of the gardabex-skin/2 schema; status resolution is states[status] -> states[\"*\"] -> none");
        }

        // states is optional. When it is absent the manifest's States stays null; when it is
        // present it must be non-empty.
        ImmutableDictionary<string, AnimationState>? states = null;
        if (dto.States is not null)
        {
            if (dto.States.Count == 0)
            {
                return new SkinManifestResult.Error("states", "states must declare at least one status entry");
            }

            // The resulting map compares keys ordinally, so lookups in it must use the exact
            // casing of the status.
            var builder = ImmutableDictionary.CreateBuilder<string, AnimationState>(StringComparer.Ordinal);
            foreach (var (key, stateDto) in dto.States)
            {
                // Error paths nest under this prefix, for example
                // "states.*.animations[1].duration".
                var path = "states." + key;
                // The catch-all "*" is accepted alongside the known statuses. Both comparisons are
                // case-sensitive.
                if (!string.Equals(key, CatchAllStatus, StringComparison.Ordinal) && !ValidStatuses.Contains(key))
                {
                    return new SkinManifestResult.Error(
                        path, $"states key \"{key}\" is not a known status; allowed: {string.Join(", ", SkinStatus.All)} or \"{CatchAllStatus}\"");
                }

                // The first state that fails ends validation of the whole manifest.
                if (!TryValidateState(stateDto, path, folderPath, out var state, out var stateError))
                {
                    return stateError!;
                }

                builder.Add(key, state!);
            }

            states = builder.ToImmutable();
        }

        OverlaySpec? overlay = null;
        // The overlay is optional. Because of short-circuit evaluation, TryValidateOverlay only
        // runs when one is present; otherwise overlay stays null.
        if (dto.Overlay is not null && !TryValidateOverlay(dto.Overlay, out overlay, out var overlayError))
        {
            return overlayError!;
        }

        // v2 manifests carry an empty Renders array and an empty Fallback string, so consumers
        // have to read States rather than those fields.
        var manifestV2 = new SkinManifest(
            dto.Schema!,
            dto.Id!,
            dto.Name!,
            dto.Version!,
            size,
            ImmutableArray<string>.Empty,
            string.Empty,
            tweaks,
            sounds,
            states,
            overlay,
            RendersAccentColor: rendersAccentColor);
        return new SkinManifestResult.Ok(manifestV2);
    }

    /// <summary>
    /// A state is checked clip by clip (file name, extension, relative path, and existence when a
    /// folderPath is given, then duration), and afterwards its cycle, interval and random flag.
    /// </summary>
    private static bool TryValidateState(
        AnimationStateDto dto, string path, string? folderPath, out AnimationState? state, out SkinManifestResult.Error? error)
    {
        // state is set to null first, so every false return leaves it null.
        state = null;
        // A state needs at least one clip; a missing list, an empty list and a null state give the
        // same error.
        if (dto?.Animations is null || dto.Animations.Count == 0)
        {
            error = new SkinManifestResult.Error(
                $"{path}.animations", $"{path}.animations is required and must be non-empty");
            return false;
        }

        var clips = ImmutableArray.CreateBuilder<AnimationClip>(dto.Animations.Count);
        for (var i = 0; i < dto.Animations.Count; i++)
        {
            var clipDto = dto.Animations[i];
            var clipPath = $"{path}.animations[{i}]";
            // A null clip entry and a blank file name give the same error.
            if (clipDto is null || string.IsNullOrWhiteSpace(clipDto.File))
            {
                error = new SkinManifestResult.Error(clipPath, $"{clipPath} must name a clip file");
                return false;
            }

            var clipFile = clipDto.File;
            // For example, "loop.mp4" yields ".mp4". A name such as "loop" yields "", which is not
            // in the set.
            var extension = Path.GetExtension(clipFile);
            if (!SupportedClipExtensions.Contains(extension))
            {
                error = new SkinManifestResult.Error(
                    clipPath, $"{clipPath} \"{clipFile}\" has an unsupported extension; allowed: .webm, .mp4, .html");
                return false;
            }

            // Relative-path + containment check, mirroring TryValidateSounds: a rooted or
            // traversal-laden path is rejected here at parse, loudly, rather than failing later.
            var normalized = clipFile.Replace('\\', '/');
            // Both the raw and the slash-normalized forms are tested for rootedness. Splitting the
            // normalized form catches "a\..\b" as well as "a/../b". Only a segment that is exactly
            // ".." counts, so a name like "..clip.webm" passes.
            if (Path.IsPathRooted(clipFile) || Path.IsPathRooted(normalized) || normalized.Split('/').Any(static seg => seg == ".."))
            {
                error = new SkinManifestResult.Error(
                    clipPath, $"{clipPath} \"{clipFile}\" must be a relative path inside the skin folder");
                return false;
            }

            if (folderPath is not null)
            {
                // The trailing separator stops the prefix test from matching a sibling folder.
                // With root "C:\skins\foo\", the path "C:\skins\foobar\x.webm" is rejected.
                var folderRoot = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFullPath resolves "." segments before the comparison. The prefix match
                // ignores case.
                var resolved = Path.GetFullPath(Path.Combine(folderPath, clipFile));
                if (!resolved.StartsWith(folderRoot, StringComparison.OrdinalIgnoreCase))
                {
                    error = new SkinManifestResult.Error(
                        clipPath, $"{clipPath} \"{clipFile}\" resolves outside the skin folder");
                    return false;
                }

                // File.Exists also returns false for a directory, so a clip naming a subfolder
                // fails here.
                if (!File.Exists(resolved))
                {
                    error = new SkinManifestResult.Error(
                        clipPath, $"{clipPath} references \"{clipFile}\" which does not exist in the skin folder");
                    return false;
                }
            }

            // Duration is optional per clip; null means the clip carries no duration of its own.
            int? duration = null;
            if (clipDto.Duration is { } rawDuration)
            {
                // NaN, infinities, zero and negative values are rejected. For example, -1 is
                // reported as "(got -1)".
                if (!IsFinite(rawDuration) || rawDuration <= 0)
                {
                    error = new SkinManifestResult.Error(
                        clipPath + ".duration", $"{clipPath}.duration must be a positive number (got {FormatNumber(rawDuration)})");
                    return false;
                }

                // Math.Round uses round-half-to-even here, so 2.5 becomes 2, 3.5 becomes 4 and 1.7
                // becomes 2. Half a second or less would round to 0, so it becomes 1 and stays positive.
                duration = Math.Max(1, (int)Math.Round(rawDuration));
            }

            // The clip keeps the file string exactly as written, backslashes included. Sounds, by
            // contrast, store their slash-normalized path.
            clips.Add(new AnimationClip(clipFile, duration));
        }

        // A state with no cycle key cycles in Sequence mode.
        var cycle = CycleMode.Sequence;
        if (dto.Cycle is not null)
        {
            // The match is exact and case-sensitive, so "Timed" is rejected below. An unknown
            // string never reaches a built state, because the check that follows returns an error
            // first.
            cycle = dto.Cycle switch
            {
                "sequence" => CycleMode.Sequence,
                "timed" => CycleMode.Timed,
                "per-entry" => CycleMode.PerEntry,
                _ => default,
            };

            if (dto.Cycle is not ("sequence" or "timed" or "per-entry"))
            {
                error = new SkinManifestResult.Error(
                    path + ".cycle", $"{path}.cycle \"{dto.Cycle}\" is not one of \"sequence\", \"timed\", \"per-entry\"");
                return false;
            }
        }

        // The interval is validated whatever the cycle mode is; nothing here ties it to Timed.
        int? intervalSeconds = null;
        if (dto.Interval is { } rawInterval)
        {
            if (!IsFinite(rawInterval) || rawInterval <= 0)
            {
                error = new SkinManifestResult.Error(
                    path + ".interval", $"{path}.interval must be a positive number (got {FormatNumber(rawInterval)})");
                return false;
            }

            // The same round-half-to-even rule applies as for clip durations, so an interval of
            // 4.5 seconds becomes 4 and one of 0.3 seconds becomes 1.
            intervalSeconds = Math.Max(1, (int)Math.Round(rawInterval));
        }

        // An absent random flag becomes false.
        state = new AnimationState(clips.ToImmutable(), cycle, intervalSeconds, dto.Random ?? false);
        error = null;
        return true;
    }

    /// <summary>
    /// Every listed field must come from SkinFieldVocabulary.AllowedOverlayFields. The position
    /// defaults to Bottom.
    /// </summary>
    private static bool TryValidateOverlay(
        OverlaySpecDto dto, out OverlaySpec? overlay, out SkinManifestResult.Error? error)
    {
        overlay = null;

        // An absent fields list and an empty one both produce an empty array.
        var fields = ImmutableArray<string>.Empty;
        if (dto.Fields is not null)
        {
            var builder = ImmutableArray.CreateBuilder<string>(dto.Fields.Count);
            for (var i = 0; i < dto.Fields.Count; i++)
            {
                var field = dto.Fields[i];
                // Null, empty and unknown names all get the same error. Duplicates are not
                // checked, so a field listed twice is kept twice.
                if (string.IsNullOrEmpty(field) || !SkinFieldVocabulary.AllowedOverlayFields.Contains(field))
                {
                    var path = $"overlay.fields[{i}]";
                    error = new SkinManifestResult.Error(
                        path, $"overlay.fields[{i}] \"{field}\" is not an allowed field; allowed: {string.Join(", ", SkinFieldVocabulary.AllowedOverlayFields.OrderBy(static f => f, StringComparer.Ordinal))}");
                    return false;
                }

                builder.Add(field);
            }

            fields = builder.ToImmutable();
        }

        // An overlay object without a position key is placed at the bottom.
        var position = OverlayPosition.Bottom;
        if (dto.Position is not null)
        {
            position = dto.Position switch
            {
                "top" => OverlayPosition.Top,
                "bottom" => OverlayPosition.Bottom,
                "none" => OverlayPosition.None,
                _ => default,
            };

            // Only the exact lowercase strings are accepted. As with cycle, the switch's fallback
            // value is never returned.
            if (dto.Position is not ("top" or "bottom" or "none"))
            {
                error = new SkinManifestResult.Error(
                    "overlay.position", $"overlay.position \"{dto.Position}\" is not one of \"top\", \"bottom\", \"none\"");
                return false;
            }
        }

        // Reached only when every field and the position are valid.
        overlay = new OverlaySpec(fields, position);
        error = null;
        return true;
    }

    /// <summary>
    /// Maps a <see cref="FinishNotificationKind"/> to its manifest sound key (kebab-case),
    /// falling back to the kind's name for kinds without a key. The single source of truth
    /// for the kind→key mapping.
    /// </summary>
    public static string SoundKindToKey(FinishNotificationKind kind) => kind switch
    {
        FinishNotificationKind.TurnEnd => "turn-end",
        FinishNotificationKind.PermissionGate => "permission-gate",
        FinishNotificationKind.Errored => "errored",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Each sound key maps to a notification kind, and each entry needs a label and a relative .wav
    /// path. When a folderPath is given, the file must also exist inside the folder and open as
    /// audio. The stored path uses forward slashes.
    /// </summary>
    private static bool TryValidateSounds(
        Dictionary<string, SoundEntryDto>? dtoSounds,
        string? folderPath,
        out ImmutableDictionary<FinishNotificationKind, SkinManifestSound> sounds,
        out SkinManifestResult.Error? error)
    {
        // A missing sounds object and an empty one both succeed with an empty map.
        if (dtoSounds is null || dtoSounds.Count == 0)
        {
            sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
            error = null;
            return true;
        }

        // An enum-keyed builder, filled with at most one entry per kind.
        var builder = ImmutableDictionary.CreateBuilder<FinishNotificationKind, SkinManifestSound>();
        foreach (var (key, entry) in dtoSounds)
        {
            var path = "sounds." + key;
            // The lookup is ordinal, so "Turn-End" is reported as an unknown kind.
            if (!SoundKeyToKind.TryGetValue(key, out var kind))
            {
                // Every failure branch resets sounds to Empty so the out parameter is always
                // assigned.
                sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
                error = new SkinManifestResult.Error(
                    path, $"sounds.{key} is not a known kind (allowed: turn-end, permission-gate, errored)");
                return false;
            }

            // A null entry is reported as a missing file rather than as a separate error.
            if (entry is null || string.IsNullOrWhiteSpace(entry.File))
            {
                sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
                error = new SkinManifestResult.Error(path + ".file", $"{path}.file is required");
                return false;
            }

            if (string.IsNullOrWhiteSpace(entry.Label))
            {
                sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
                error = new SkinManifestResult.Error(path + ".label", $"{path}.label is required");
                return false;
            }

            // Backslashes become '/' before every later check and in the stored value. For
            // example, "sfx\ding.wav" is stored as "sfx/ding.wav".
            var file = entry.File.Replace('\\', '/');
            // The suffix test ignores case, so "ding.WAV" passes while "ding.wav.bak" fails.
            if (!file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
                error = new SkinManifestResult.Error(
                    path + ".file", $"{path}.file must have a .wav extension (got \"{entry.File}\")");
                return false;
            }

            // Tested on the normalized string. On Windows both "/ding.wav" and "C:/ding.wav" count
            // as rooted.
            if (Path.IsPathRooted(file))
            {
                sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
                error = new SkinManifestResult.Error(
                    path + ".file", $"{path}.file \"{entry.File}\" must be a path relative to the skin folder, not absolute");
                return false;
            }

            // Only exact ".." segments are rejected, as in TryValidateState.
            if (file.Split('/').Any(static seg => seg == ".."))
            {
                sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
                error = new SkinManifestResult.Error(
                    path + ".file", $"{path}.file \"{entry.File}\" must not contain parent-traversal (..) segments");
                return false;
            }

            if (folderPath is not null)
            {
                // The root gets the same trailing-separator treatment as for clips, so a sibling
                // folder sharing a name prefix is not accepted.
                var folderRoot = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var resolved = Path.GetFullPath(Path.Combine(folderPath, file));
                if (!resolved.StartsWith(folderRoot, StringComparison.OrdinalIgnoreCase))
                {
                    sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
                    error = new SkinManifestResult.Error(
                        path + ".file", $"{path}.file \"{entry.File}\" resolves outside the skin folder");
                    return false;
                }

                // Existence is checked only after containment, so a path that escapes the folder
                // is reported as escaping, never as missing.
                if (!File.Exists(resolved))
                {
                    sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
                    error = new SkinManifestResult.Error(
                        path + ".file", $"{path}.file \"{entry.File}\" does not exist in the skin folder");
                    return false;
                }

                // Validity check only — full PCM/decode validation is AudioPlayer's job
                // (keep a targeted file-header read here,
                // reusing the NAudio dependency AudioPlayer already carries, so corrupt/zero-byte
                // WAVs are rejected at parse time rather than silently failing at playback).
                try
                {
                    // Constructing the reader and reading its WaveFormat opens the file. The using
                    // block closes it again before the next entry.
                    using (var reader = new AudioFileReader(resolved))
                    {
                        _ = reader.WaveFormat;
                    }
                }
                catch (Exception ex)
                {
                    // The catch takes any exception, I/O errors included, and turns it into a path
                    // error carrying the exception's message.
                    sounds = ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty;
                    error = new SkinManifestResult.Error(
                        path + ".file", $"{path}.file \"{entry.File}\" could not be opened as audio: {ex.Message}");
                    return false;
                }
            }

            // Indexer assignment instead of Add. SoundKeyToKind maps each key to a different kind,
            // so distinct keys never overwrite each other.
            builder[kind] = new SkinManifestSound(file, entry.Label);
        }

        sounds = builder.ToImmutable();
        error = null;
        return true;
    }

    /// <summary>
    /// Every tweak needs a type, a kebab-case key that is unique across all tweaks, and a label.
    /// The type string then chooses one of four builders, which check the type-specific fields.
    /// </summary>
    private static bool TryValidateTweaks(
        List<TweakDto>? dtoTweaks,
        out ImmutableArray<TweakSchema> tweaks,
        out SkinManifestResult.Error? error)
    {
        // A missing tweaks array and an empty one both succeed with an empty result.
        if (dtoTweaks is null || dtoTweaks.Count == 0)
        {
            tweaks = ImmutableArray<TweakSchema>.Empty;
            error = null;
            return true;
        }

        var builder = ImmutableArray.CreateBuilder<TweakSchema>(dtoTweaks.Count);
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < dtoTweaks.Count; i++)
        {
            var entry = dtoTweaks[i];
            // Paths are indexed by position in the array, for example "tweaks[2].key".
            var prefix = $"tweaks[{i}]";

            // A null entry is reported as a missing type, since type is the first field checked.
            if (entry is null || string.IsNullOrEmpty(entry.Type))
            {
                tweaks = default;
                error = new SkinManifestResult.Error(prefix + ".type", $"{prefix}.type is required");
                return false;
            }

            if (string.IsNullOrEmpty(entry.Key))
            {
                tweaks = default;
                error = new SkinManifestResult.Error(prefix + ".key", $"{prefix}.key is required");
                return false;
            }

            if (!KebabCaseRegex.IsMatch(entry.Key))
            {
                tweaks = default;
                error = new SkinManifestResult.Error(prefix + ".key", $"{prefix}.key \"{entry.Key}\" is not kebab-case (lowercase letters, digits, single hyphens)");
                return false;
            }

            // Keys are compared ordinally. A repeated key is reported at the later index.
            if (!seenKeys.Add(entry.Key))
            {
                tweaks = default;
                error = new SkinManifestResult.Error(prefix + ".key", $"duplicate tweak key \"{entry.Key}\"");
                return false;
            }

            if (string.IsNullOrWhiteSpace(entry.Label))
            {
                tweaks = default;
                error = new SkinManifestResult.Error(prefix + ".label", $"{prefix}.label is required");
                return false;
            }

            TweakSchema built;
            // Type names must be exact lowercase. Any other value falls to the default arm.
            switch (entry.Type)
            {
                case "slider":
                    // Each builder sets error itself on failure; this method only clears tweaks.
                    if (!TryBuildSlider(entry, prefix, out built, out error))
                    {
                        tweaks = default;
                        return false;
                    }

                    break;
                case "toggle":
                    if (!TryBuildToggle(entry, prefix, out built, out error))
                    {
                        tweaks = default;
                        return false;
                    }

                    break;
                case "segment":
                    if (!TryBuildSegment(entry, prefix, out built, out error))
                    {
                        tweaks = default;
                        return false;
                    }

                    break;
                case "color":
                    if (!TryBuildColor(entry, prefix, out built, out error))
                    {
                        tweaks = default;
                        return false;
                    }

                    break;
                default:
                    tweaks = default;
                    error = new SkinManifestResult.Error(prefix + ".type", $"{prefix}.type \"{entry.Type}\" is not a known tweak type (slider, toggle, segment, color)");
                    return false;
            }

            builder.Add(built);
        }

        tweaks = builder.ToImmutable();
        error = null;
        return true;
    }

    /// <summary>
    /// Checks run in order: min, max, max not below min, default inside the range, then step. The
    /// first failure is reported.
    /// </summary>
    private static bool TryBuildSlider(TweakDto entry, string prefix, out TweakSchema tweak, out SkinManifestResult.Error? error)
    {
        // A placeholder, so the out parameter is assigned on every failure path.
        tweak = null!;

        if (entry.Min is not { } min)
        {
            error = new SkinManifestResult.Error(prefix + ".min", $"{prefix}.min is required for slider tweaks");
            return false;
        }

        if (!IsFinite(min))
        {
            error = new SkinManifestResult.Error(prefix + ".min", $"{prefix}.min must be finite (got {FormatNumber(min)})");
            return false;
        }

        if (entry.Max is not { } max)
        {
            error = new SkinManifestResult.Error(prefix + ".max", $"{prefix}.max is required for slider tweaks");
            return false;
        }

        if (!IsFinite(max))
        {
            error = new SkinManifestResult.Error(prefix + ".max", $"{prefix}.max must be finite (got {FormatNumber(max)})");
            return false;
        }

        // Equal bounds are allowed. min 5, max 5, default 5 passes.
        if (max < min)
        {
            error = new SkinManifestResult.Error(prefix + ".max", $"{prefix}.max {FormatNumber(max)} is below min {FormatNumber(min)}");
            return false;
        }

        // DefaultNumber is null when default is absent or is not a number; both cases get this one
        // error.
        if (entry.DefaultNumber is not { } defaultValue)
        {
            error = new SkinManifestResult.Error(prefix + ".default", $"{prefix}.default is required and must be a number for slider tweaks");
            return false;
        }

        if (!IsFinite(defaultValue))
        {
            error = new SkinManifestResult.Error(prefix + ".default", $"{prefix}.default must be finite (got {FormatNumber(defaultValue)})");
            return false;
        }

        // The range is inclusive. With min 0 and max 10, a default of 10 passes and 10.5 fails.
        if (defaultValue < min || defaultValue > max)
        {
            error = new SkinManifestResult.Error(prefix + ".default", $"{prefix}.default {FormatNumber(defaultValue)} is outside [{FormatNumber(min)}, {FormatNumber(max)}]");
            return false;
        }

        // A missing step becomes 1. The step is not checked against the range, so a step of 3 on
        // [0, 10] is accepted.
        var step = entry.Step ?? 1d;
        if (!IsFinite(step) || step <= 0)
        {
            error = new SkinManifestResult.Error(prefix + ".step", $"{prefix}.step must be a positive finite number (got {FormatNumber(step)})");
            return false;
        }

        // Unit is passed through without any validation and may be null.
        tweak = new TweakSchema.SliderTweak(entry.Key!, entry.Label!, min, max, defaultValue, step, entry.Unit);
        error = null;
        return true;
    }

    /// <summary>
    /// The raw default must be present and must also read as a boolean through DefaultBool.
    /// </summary>
    private static bool TryBuildToggle(TweakDto entry, string prefix, out TweakSchema tweak, out SkinManifestResult.Error? error)
    {
        tweak = null!;

        // A missing `default` and a present but non-boolean `default` (e.g. the string "true",
        // `1` or `0`) get distinct, actionable errors.
        if (entry.Default is null)
        {
            error = new SkinManifestResult.Error(prefix + ".default", $"{prefix}.default is required for toggle tweaks");
            return false;
        }

        // Reached when a default exists but DefaultBool is null.
        if (entry.DefaultBool is not { } defaultValue)
        {
            error = new SkinManifestResult.Error(prefix + ".default", $"{prefix}.default must be a boolean for toggle tweaks");
            return false;
        }

        tweak = new TweakSchema.ToggleTweak(entry.Key!, entry.Label!, defaultValue);
        error = null;
        return true;
    }

    /// <summary>
    /// Options must be a non-empty list of distinct, non-empty strings, and default must be one of
    /// them.
    /// </summary>
    private static bool TryBuildSegment(TweakDto entry, string prefix, out TweakSchema tweak, out SkinManifestResult.Error? error)
    {
        tweak = null!;

        // A missing options list and an empty one give the same error.
        if (entry.Options is not { Count: > 0 } options)
        {
            error = new SkinManifestResult.Error(prefix + ".options", $"{prefix}.options is required and must be non-empty for segment tweaks");
            return false;
        }

        var optionsBuilder = ImmutableArray.CreateBuilder<string>(options.Count);
        var seenOptions = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            // Null and "" are rejected, but a string of only spaces passes, since the test is
            // IsNullOrEmpty.
            if (string.IsNullOrEmpty(option))
            {
                error = new SkinManifestResult.Error(prefix + $".options[{i}]", $"{prefix}.options[{i}] must be a non-empty string");
                return false;
            }

            // Ordinal comparison, so "dark" and "Dark" count as two different options.
            if (!seenOptions.Add(option))
            {
                error = new SkinManifestResult.Error(prefix + ".options", $"{prefix}.options contains duplicate value \"{option}\"");
                return false;
            }

            optionsBuilder.Add(option);
        }

        if (entry.DefaultString is null)
        {
            error = new SkinManifestResult.Error(prefix + ".default", $"{prefix}.default must be a string present in options for segment tweaks");
            return false;
        }

        // Membership is ordinal too, so a default of "Dark" does not match an option "dark".
        if (!seenOptions.Contains(entry.DefaultString))
        {
            error = new SkinManifestResult.Error(prefix + ".default", $"{prefix}.default \"{entry.DefaultString}\" is not one of the declared options");
            return false;
        }

        tweak = new TweakSchema.SegmentTweak(entry.Key!, entry.Label!, optionsBuilder.ToImmutable(), entry.DefaultString);
        error = null;
        return true;
    }

    /// <summary>
    /// The default must be a string matching HexColorRegex. It is stored as written, keeping its
    /// case.
    /// </summary>
    private static bool TryBuildColor(TweakDto entry, string prefix, out TweakSchema tweak, out SkinManifestResult.Error? error)
    {
        tweak = null!;

        if (entry.DefaultString is null)
        {
            error = new SkinManifestResult.Error(prefix + ".default", $"{prefix}.default must be a 6-digit hex string for color tweaks (e.g. \"#D97757\")");
            return false;
        }

        if (!HexColorRegex.IsMatch(entry.DefaultString))
        {
            error = new SkinManifestResult.Error(prefix + ".default", $"{prefix}.default \"{entry.DefaultString}\" is not a 6-digit hex color");
            return false;
        }

        tweak = new TweakSchema.ColorTweak(entry.Key!, entry.Label!, entry.DefaultString);
        error = null;
        return true;
    }

    /// <summary>
    /// Rejects NaN and both infinities, and accepts every other double, zero and negatives
    /// included.
    /// </summary>
    private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Uses the invariant culture so messages read the same on every locale. For example, 0.5
    /// always prints as "0.5", never "0,5".
    /// </summary>
    private static string FormatNumber(double v) => v.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
}
