using System.Text.RegularExpressions;

namespace GardaBex.Core.ModelPicker;

/// <summary>
/// Parses a decoded <c>/model</c> picker transcript into a <see cref="ModelPickerProbeResult"/>.
///
/// Works off the ANSI-decoded text of the picker's PTY output, so only the text matters here.
///
/// The parser recognises:
/// • The <c>Select model</c> banner — start of the scope that is parsed.
/// • Model rows: <c>N. Alias[ ✔] &lt;spaces&gt; Description</c>.
/// • Effort rows: <c>◉|○ &lt;Level&gt; effort?</c> with optional <c>(default)</c> suffix.
/// • Selection markers (<c>❯</c> or <c>&gt;</c>, optionally followed by <c>N.</c>) naming the row
///   the picker currently points at; effort rows are attributed to that model.
/// • Sentinel detection for the <c>Effort not supported for &lt;Model&gt;</c> transition.
/// </summary>
public static class ModelPickerParser
{
    private enum EventKind
    {
        Transition,
        Effort,
        Unsupported,
    }

    /// <summary>
    /// The same five glyphs are listed inline in the row regexes below; if one list changes, the
    /// others must change with it.
    /// </summary>
    static readonly char[] s_effortIcons = { '\u25CB', '\u25D0', '\u25CF', '\u25C9', '\u25C8' };

    /// <summary>
    /// Either glyph marks the recommended row; FindRecommendedAlias uses the first one it finds in
    /// the scope.
    /// </summary>
    static readonly char[] s_recommendedSentinels = { '\u221A', '\u2714' };

    /// <summary>
    /// Matches a model row: leading number, dot, alias, optional ✔ marker, whitespace run,
    /// description.
    /// </summary>
    /// <remarks>
    /// The name body must start with an ASCII letter and is lazy, so it stops before the
    /// optional marker and the run of two or more spaces. The description may not start with a
    /// digit or an effort glyph and must be followed by the next numbered row or an effort glyph.
    /// </remarks>
    static readonly Regex s_modelRowPattern = new(
        @"(?<num>\d+)\.\s+(?<name>[A-Za-z][A-Za-z0-9 ()]*?)(?:\s+[\u221A\u2714])?\s{2,}(?<description>[^\d\u25C9\u25CB\u25CF\u25D0\u25C8\n][^\u25C9\u25CB\u25CF\u25D0\u25C8\n]*?)(?=\s{0,4}(?:\d+\.\s|[\u25C9\u25CB\u25CF\u25D0\u25C8]))",
    RegexOptions.Compiled);

    /// <summary>Matches an effort level row inside the effort sub-picker.</summary>
    static readonly Regex s_effortRowPattern = new(
        @"[\u25CB\u25D0\u25CF\u25C9\u25C8]\s+(?<level>x?(?:Low|Medium|High|Max))(?:\s+effort)?(?:\s+\(default\))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Matches the default effort indicator: <c>○ High (default)</c> / <c>◉ xHigh effort (default)</c>.</summary>
    static readonly Regex s_defaultEffortPattern = new(
        @"[\u25CB\u25D0\u25CF\u25C9\u25C8]\s+(?<level>x?(?:Low|Medium|High|Max))(?:\s+e\s?f\s?fort)?\s+\(default\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Matches the sentinel shown after a row selection changes the active model to one that does not support thinking effort.</summary>
    static readonly Regex s_effortNotSupportedPattern = new(
        @"\u25CB\s+Effort\s+not\s+support[^\n]{0,30}?for\s+(?<model>\w+)",
        RegexOptions.Compiled);

    /// <summary>
    /// This is an allow-list: any level not in it normalises to an empty string and the row is
    /// dropped. For example, "XHigh" maps to "xhigh".
    /// </summary>
    static readonly Dictionary<string, string> s_levelLookup = new(StringComparer.OrdinalIgnoreCase)
    {
        ["low"] = "low",
        ["medium"] = "medium",
        ["high"] = "high",
        ["xhigh"] = "xhigh",
        ["max"] = "max",
    };

    /// <summary>
    /// Captures the visible selection indicator on a model row: the chevron (<c>❯</c> or
    /// <c>&gt;</c>), an optional <c>N.</c> row number and the label it points at, so the same
    /// regex catches both the bare form (glyph + label) and the numbered form
    /// (glyph + digits + label).
    /// </summary>
    static readonly Regex s_selectionArrowPattern = new(
        @"[\u276F>]\s*(?:\d+\.\s+)?(?<label>[A-Za-z]+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Pulls the leading "Opus 4.7" out of a description such as
    /// "Opus 4.7 · Most capable for complex work".
    /// </summary>
    static readonly Regex s_friendlyNamePattern = new(
        @"^(?<name>[A-Z][A-Za-z]+\s+\d+(?:\.\d+)?)",
        RegexOptions.Compiled);

    /// <summary>
    /// Levels not in the list sort last (99), but NormaliseLevel never lets an unknown level
    /// through, so 99 is not reached in practice.
    /// </summary>
    static int CanonicalOrder(string level) => level switch
    {
        "low" => 0,
        "medium" => 1,
        "high" => 2,
        "xhigh" => 3,
        "max" => 4,
        _ => 99,
    };

    // `_unused` is accepted for call-site compatibility and ignored.
    public static ModelPickerProbeResult? Parse(
        string decoded,
        IReadOnlyList<string>? _unused = null)
    {
        ArgumentNullException.ThrowIfNull(decoded);

        // Scope to the model-selection view: everything from the "Select model" banner through
        // to the end of the transcript, or the whole transcript when there is no banner.
        int bannerIndex = decoded.IndexOf(
            "Select model",
            StringComparison.Ordinal);
        // Scoping to the last part of the transcript avoids picking up rows that appeared before
        // the banner.
        string modelScope = bannerIndex >= 0 ? decoded.Substring(bannerIndex) : decoded;

        var models = ParseModels(modelScope);
        // Nothing here requires an effort row, so a screen with model rows but no effort rows
        // still produces a result.
        if (models.Count == 0)
        {
            // No model rows in the scope — the picker is not (or no longer) on screen.
            // A null return tells the caller to retry rather than treat the empty result as a
            // real catalog.
            return null;
        }

        // Only the first row is kept when two rows resolve to the same picker label, for example
        // "Opus" and "Opus Plan".
        var pickerNameLookup = models
            .DistinctBy(m => ToPickerLabel(m.Alias), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
            m => ToPickerLabel(m.Alias),
            m => m.Alias,
            StringComparer.OrdinalIgnoreCase);

        // Score the scope in event order. A selection-arrow event names the row that the
        // picker is currently pointing at — the "actually active" pivot. Effort rows are
        // attributed to the most-recently-named alias.
        var events = new List<(int Index, EventKind Kind, string Alias, bool DefaultMark)>();

        foreach (Match match in s_selectionArrowPattern.Matches(modelScope))
        {
            var rawAlias = match.Groups["label"].Value;
            if (pickerNameLookup.TryGetValue(rawAlias, out var alias))
            {
                events.Add((match.Index, EventKind.Transition, alias, false));
            }
        }
        foreach (Match m in s_effortRowPattern.Matches(modelScope))
        {
            var level = NormaliseLevel(m.Groups["level"].Value);
            if (level.Length == 0)
            {
                continue;
            }

            // Looks up to 15 characters past the match for "(default)", which also catches the
            // suffix when the regex stopped short of it, for example after an extra gap.
            int windowEnd = Math.Min(modelScope.Length, m.Index + m.Length + 15);
            bool hasDefaultSuffix = modelScope
                .AsSpan(m.Index, windowEnd - m.Index)
                .IndexOf("(default)", StringComparison.Ordinal) >= 0;

            events.Add((m.Index, EventKind.Effort, level, hasDefaultSuffix));
        }
        foreach (Match m in s_effortNotSupportedPattern.Matches(modelScope))
        {
            var rawAlias = m.Groups["model"].Value.Trim();
            if (pickerNameLookup.TryGetValue(rawAlias, out var alias))
            {
                events.Add((m.Index, EventKind.Unsupported, alias, false));
            }
        }

        // Events from the three passes are merged into screen order. List.Sort is not stable, so
        // events that start at the same index can come out in any order.
        events.Sort((a, b) => a.Index.CompareTo(b.Index));

        // Initial anchor: the first model row in the scope, following the picker's render order
        // rather than a hardcoded model name.
        string currentFocus = models[0].Alias;

        var effortByAlias = models
            .DistinctBy(m => m.Alias, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
            m => m.Alias,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
        var defaultMarkByAlias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var unsupportedAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach ((int Index, EventKind Kind, string Alias, bool DefaultMark) in events)
        {
            switch (Kind)
            {
                case EventKind.Transition:
                    currentFocus = Alias;
                    break;
                case EventKind.Effort:
                    // Once a model has been marked as not supporting effort, any later effort rows
                    // under that model are ignored, even if they appear after the marker.
                    if (unsupportedAliases.Contains(currentFocus))
                    {
                        break;
                    }

                    effortByAlias[currentFocus].Add(Alias);
                    // The first "(default)" row wins for each model.
                    if (DefaultMark && !defaultMarkByAlias.ContainsKey(currentFocus))
                    {
                        defaultMarkByAlias[currentFocus] = Alias;
                    }
                    break;
                case EventKind.Unsupported:
                    unsupportedAliases.Add(Alias);
                    // Clear any earlier effort collection — the sentinel is the
                    // authoritative final state for that model.
                    effortByAlias[Alias].Clear();
                    defaultMarkByAlias.Remove(Alias);
                    break;
            }
        }

        // Final pass: materialise the catalog. A model without a "(default)" marked effort row
        // falls back to its lowest collected level.
        var parsed = new List<ProbedModel>(models.Count);
        foreach (var model in models)
        {
            bool supportsEffort = !unsupportedAliases.Contains(model.Alias);
            IReadOnlyList<string> levels;
            string? defaultEffort;
            // A model that supports effort but had no effort rows is reported with no levels and a
            // null default, the same as a model that does not support effort.
            if (supportsEffort && effortByAlias[model.Alias].Count > 0)
            {
                levels = effortByAlias[model.Alias]
                    .OrderBy(CanonicalOrder)
                    .ToArray();
                // If no row was marked default, the lowest level is used; for example {high, low}
                // gives levels [low, high] and default "low".
                defaultEffort = defaultMarkByAlias.TryGetValue(model.Alias, out var d)
                    ? d
                    : levels[0];
            }
            else
            {
                levels = Array.Empty<string>();
                defaultEffort = null;
            }
            parsed.Add(model with
            {
                SupportsEffort = supportsEffort,
                EffortLevels = levels,
                DefaultEffort = defaultEffort,
            });
        }

        // The probed default effort is the recommended model's default, falling back to the
        // first "(default)" effort row anywhere in the scope.
        string? recommendedAlias = FindRecommendedAlias(modelScope, parsed);
        string? probedDefault = recommendedAlias is not null
            ? parsed.FirstOrDefault(
                x => string.Equals(x.Alias, recommendedAlias, StringComparison.OrdinalIgnoreCase))?.DefaultEffort
            : null;
        // Used when there is no recommended model, or when the recommended model has no effort
        // default.
        probedDefault ??= ParseDefaultEffort(modelScope);

        var effortVocabulary = parsed
            .SelectMany(m => m.EffortLevels)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(CanonicalOrder)
            .ToArray();

        return new ModelPickerProbeResult(
            parsed,
            effortVocabulary,
            recommendedAlias,
            probedDefault,
            true,
            null);
    }

    /// <summary>
    /// Converts an alias such as <c>opus</c> to the picker's title-cased label <c>Opus</c>.
    /// </summary>
    static string ToPickerLabel(string alias) =>
        string.IsNullOrEmpty(alias) ? alias : char.ToUpperInvariant(alias[0]) + alias[1..].ToLowerInvariant();

    /// <remarks>
    /// Scans every <see cref="s_modelRowPattern"/> match in <paramref name="scope"/> and fans
    /// out into <see cref="ProbedModel"/> records. SupportsEffort / EffortLevels / DefaultEffort
    /// are seeded here as a baseline; the effort pass in <see cref="Parse"/> overrides them.
    /// </remarks>
    static IReadOnlyList<ProbedModel> ParseModels(string scope)
    {
        // The picker gives each model one row. Duplicate row numbers within a single scope
        // are skipped; the HashSet below gates re-attempts.
        var seenNumbers = new HashSet<int>();
        var results = new List<ProbedModel>();
        foreach (Match m in s_modelRowPattern.Matches(scope))
        {
            // Only the first row with each number is kept; a repaint that draws row 2 again does
            // not add a second entry.
            if (!int.TryParse(m.Groups["num"].Value, out int index)
                || !seenNumbers.Add(index))
            {
                continue;
            }

            string displayName = m.Groups["name"].Value.Trim();
            string description = m.Groups["description"].Value.Trim();
            // Strip any trailing cursor chevron so the alias is clean.
            displayName = displayName.TrimEnd().TrimEnd(new[] { '>', '\u276F', ' ' }).Trim();
            // A row with no name or no description is skipped, and its number stays marked as
            // seen.
            if (displayName.Length == 0 || description.Length == 0)
            {
                continue;
            }

            string alias = ResolveAlias(displayName);
            results.Add(new ProbedModel(
                Alias: alias,
                DisplayName: ExtractFriendlyName(description) ?? displayName,
                Description: description,
                SupportsEffort: true,
                EffortLevels: Array.Empty<string>(),
                DefaultEffort: null));
        }

        return results;
    }

    /// <summary>
    /// Pulls the friendly "Opus 4.7" name out of the description prefix
    /// ("Opus 4.7 · Most capable for complex work"). Null when the pattern doesn't line up, in
    /// which case the caller falls back to the raw TUI name.
    /// </summary>
    static string? ExtractFriendlyName(string description)
    {
        var match = s_friendlyNamePattern.Match(description);
        return match.Success ? match.Groups["name"].Value : null;
    }

    /// <summary>
    /// Collects every distinct effort-level row in scope, in canonical display order.
    /// Returns an empty list when the scope has no rows.
    /// </summary>
    static IReadOnlyList<string> ParseEffortLevels(string scope)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        foreach (Match m in s_effortRowPattern.Matches(scope))
        {
            string canonical = NormaliseLevel(m.Groups["level"].Value);
            if (canonical.Length > 0 && seen.Add(canonical))
            {
                ordered.Add(canonical);
            }
        }

        // Duplicates are already removed, so this only reorders; for example {high, low} gives
        // [low, high].
        return ordered.OrderBy(x => CanonicalOrder(x)).ToArray();
    }

    /// <summary>
    /// Finds the first "◉ High (default)" or "○ Low (default)" row in the scope. The glyph
    /// is ignored; the label is the authoritative signal.
    /// </summary>
    static string? ParseDefaultEffort(string scope)
    {
        var match = s_defaultEffortPattern.Match(scope);
        if (!match.Success)
        {
            return null;
        }

        string canonical = NormaliseLevel(match.Groups["level"].Value);
        return canonical.Length > 0 ? canonical : null;
    }

    /// <summary>
    /// Finds the recommended model: the first ✔ / √ sentinel in the scope marks it, and the
    /// text between the preceding row-number dot and the sentinel is its display label.
    /// </summary>
    static string? FindRecommendedAlias(string scope, IReadOnlyList<ProbedModel> models)
    {
        int sentinelPos = scope.IndexOfAny(s_recommendedSentinels);
        if (sentinelPos < 0)
        {
            return null;
        }

        // Searches backwards from the marker to the nearest dot. A dot inside the name, such as in
        // "4.7", would cut the label short.
        int rowNumberDot = scope.LastIndexOf('.', sentinelPos);
        if (rowNumberDot < 0)
        {
            return null;
        }

        // For example, "2. Opus ✔" gives "Opus", which resolves to "opus".
        string displayName = scope[(rowNumberDot + 1)..sentinelPos].Trim();
        if (displayName.Length == 0)
        {
            return null;
        }

        return ResolveAlias(displayName);
    }

    /// <summary>
    /// Maps <c>"Low" / "LOW"</c> etc. to the canonical (lower-case) level name.
    /// Unknown levels return an empty string.
    /// </summary>
    static string NormaliseLevel(string raw)
    {
        string trimmed = raw.Trim();
        return s_levelLookup.TryGetValue(trimmed, out var canonical) ? canonical : string.Empty;
    }

    /// <summary>
    /// Extracts the canonical alias from a TUI model-row display label: the first word,
    /// lower-cased (<c>"Opus 4.7"</c> → <c>"opus"</c>, <c>"Sonnet"</c> → <c>"sonnet"</c>).
    /// Null / blank input returns empty so a parse miss doesn't turn into a NRE downstream.
    /// </summary>
    public static string ResolveAlias(string displayName) =>
        string.IsNullOrWhiteSpace(displayName)
            ? string.Empty
            : FirstWord(displayName.Trim()).ToLowerInvariant();

    /// <summary>
    /// Splits only on a plain space, so a tab stays inside the first word.
    /// </summary>
    static string FirstWord(string s) => s.IndexOf(' ') is int i and >= 0 ? s[..i] : s;
}
