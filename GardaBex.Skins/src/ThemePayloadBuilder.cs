namespace GardaBex.Skins;

/// <summary>
/// Builds a <see cref="ThemePayload"/> from the active resource dictionary, mapping semantic brush keys
/// to payload fields and status tokens. Required brushes throw rather than silently substituting a
/// default, so a missing one is surfaced loudly.
/// </summary>
public static class ThemePayloadBuilder
{
    /// <summary>JSON-field → required brush resource key. Single source of truth for field set.</summary>
    public static readonly IReadOnlyDictionary<string, string> RequiredFieldBrushKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["background"] = "BoardBackgroundBrush",
            ["foreground"] = "SkinForegroundBrush",
            ["subtle"] = "SubtleTextBrush",
            ["accent"] = "SkinAccentBrush",
            ["critical"] = "StatusErroredBrush",
        }.AsReadOnly();

    /// <summary>Status token key → required brush resource key.</summary>
    public static readonly IReadOnlyDictionary<string, string> RequiredStatusBrushKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Stopped"] = "StatusStoppedBrush",
            ["Starting"] = "StatusStartingBrush",
            ["Running"] = "StatusStartingBrush",
            ["Waiting"] = "StatusWaitingBrush",
            ["Working"] = "StatusWorkingBrush",
            ["WaitingForPermission"] = "StatusPermissionBrush",
            ["Errored"] = "StatusErroredBrush",
        }.AsReadOnly();

    /// <summary>
    /// The lookup is called once per status entry and once per field. That is twelve calls, and
    /// Starting, Running and critical/Errored repeat keys.
    /// </summary>
    public static ThemePayload Build(bool isDark, Func<string, string> brushLookup)
    {
        ArgumentNullException.ThrowIfNull(brushLookup);

        // Uses an ordinal comparer to match the token keys of the source map, so lookups stay
        // case-sensitive.
        var status = new Dictionary<string, string>(RequiredStatusBrushKeys.Count, StringComparer.Ordinal);
        foreach (var kv in RequiredStatusBrushKeys)
        {
            // Any missing status brush aborts the whole build before the payload fields are read,
            // so a partial theme is never returned.
            status[kv.Key] = Required(kv.Value);
        }

        return new ThemePayload(
            IsDark: isDark,
            Mode: isDark ? "dark" : "light",
            Background: Required(RequiredFieldBrushKeys["background"]),
            Foreground: Required(RequiredFieldBrushKeys["foreground"]),
            Subtle: Required(RequiredFieldBrushKeys["subtle"]),
            Accent: Required(RequiredFieldBrushKeys["accent"]),
            Critical: Required(RequiredFieldBrushKeys["critical"]),
            Statuses: status);

        // Treats both null and empty as missing, so a lookup that returns "" for an absent key
        // still throws instead of sending a blank colour.
        string Required(string brushKey)
        {
            var value = brushLookup(brushKey);
            if (string.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException(
                    "ThemePayloadBuilder: required resource brush \"" + brushKey + "\" not found in the active resource dictionary.");
            }

            return value;
        }
    }
}
