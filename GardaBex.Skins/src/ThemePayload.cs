using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GardaBex.Skins;

/// <summary>Theme payload for theme_changed events.
/// JsonPropertyName attributes fix the camelCase names at the JSON
/// boundary regardless of C# property naming conventions.</summary>
public sealed record ThemePayload(
    [property: JsonPropertyName("isDark")] bool IsDark,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("background")] string Background,
    [property: JsonPropertyName("foreground")] string Foreground,
    [property: JsonPropertyName("subtle")] string Subtle,
    [property: JsonPropertyName("accent")] string Accent,
    [property: JsonPropertyName("critical")] string Critical,
    [property: JsonPropertyName("statuses")] Dictionary<string, string> Statuses);
