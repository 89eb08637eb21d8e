/*
 * Turns a theme description into compact JSON, with keys fixed by attributes and type metadata
 * from a source-generated context instead of runtime reflection.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaBex.Skins;

/// <summary>
/// Each attribute pins the JSON key, so renaming a property leaves the output unchanged.
/// </summary>
public record ThemePayload(
    [property: JsonPropertyName("isDark")] bool IsDark,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("background")] string Background,
    [property: JsonPropertyName("foreground")] string Foreground,
    [property: JsonPropertyName("subtle")] string Subtle,
    [property: JsonPropertyName("accent")] string Accent,
    [property: JsonPropertyName("critical")] string Critical,
    [property: JsonPropertyName("statuses")] Dictionary<string, string> Statuses);

[JsonSerializable(typeof(ThemePayload))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Default,
    PropertyNamingPolicy = JsonKnownNamingPolicy.Unspecified,
    WriteIndented = false)]
public partial class ThemePayloadJsonContext : JsonSerializerContext
{
}

public static class ThemePayloadSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = ThemePayloadJsonContext.Default,
    };

    /// <summary>
    /// No indentation is written, so the result is a single line.
    /// </summary>
    public static string Serialize(ThemePayload payload)
        => JsonSerializer.Serialize(payload, Options);
}
