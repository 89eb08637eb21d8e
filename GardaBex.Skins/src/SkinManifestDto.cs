/*
 * Maps a skin manifest JSON document onto mutable DTOs through System.Text.Json, using the
 * JsonPropertyName attributes for the wire names. Every property is nullable, so a key missing
 * from the JSON stays null. Two custom converters accept alternative forms: animation clips may be
 * a bare string or an object. Tweak defaults and the accent colour may be a number, boolean or
 * string, held in a TweakDefault record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaBex.Skins;

internal sealed class SkinManifestDto
{
    [JsonPropertyName("schema")] public string? Schema { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("size")] public SkinSizeDto? Size { get; set; }
    [JsonPropertyName("renders")] public List<string>? Renders { get; set; }
    [JsonPropertyName("fallback")] public string? Fallback { get; set; }
    [JsonPropertyName("tweaks")] public List<TweakDto>? Tweaks { get; set; }
    /// <summary>
    /// Keyed by state name; each state holds its own clip list and its cycle, interval and random
    /// settings.
    /// </summary>
    [JsonPropertyName("states")] public Dictionary<string, AnimationStateDto>? States { get; set; }
    [JsonPropertyName("overlay")] public OverlaySpecDto? Overlay { get; set; }
    [JsonPropertyName("sounds")] public Dictionary<string, SoundEntryDto>? Sounds { get; set; }
    /// <summary>
    /// Uses the same converter as TweakDto.Default, so a number, boolean or string here all
    /// deserialize.
    /// </summary>
    [JsonPropertyName("rendersAccentColor")]
    [JsonConverter(typeof(PolymorphicDefaultConverter))]
    public TweakDefault? RendersAccentColor { get; set; }
}

internal sealed class AnimationStateDto
{
    [JsonPropertyName("animations")] public List<AnimationClipDto>? Animations { get; set; }
    [JsonPropertyName("cycle")] public string? Cycle { get; set; }
    [JsonPropertyName("interval")] public double? Interval { get; set; }
    [JsonPropertyName("random")] public bool? Random { get; set; }
}

/// <summary>
/// The attribute on the type makes the serializer use this converter wherever a clip appears,
/// including inside the Animations list.
/// </summary>
[JsonConverter(typeof(AnimationClipConverter))]
internal sealed class AnimationClipDto
{
    public string? File { get; set; }
    public double? Duration { get; set; }
}

internal sealed class AnimationClipConverter : JsonConverter<AnimationClipDto>
{
    public override AnimationClipDto Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Shorthand form: "walk.png" becomes a clip with that File and a null Duration.
        if (reader.TokenType == JsonTokenType.String)
            return new AnimationClipDto { File = reader.GetString() };

        if (reader.TokenType == JsonTokenType.StartObject)
        {
            var dto = new AnimationClipDto();
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject) break;
                // Ignores tokens other than property names while scanning the object, up to its
                // closing EndObject.
                if (reader.TokenType != JsonTokenType.PropertyName) continue;
                string propName = reader.GetString() ?? string.Empty;
                // Advances from the property name to its value, so the switch below reads the
                // value token.
                reader.Read();
                switch (propName)
                {
                    case "file":
                        dto.File = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                        break;
                    case "duration":
                        // A non-numeric duration, such as "2", is dropped to null rather than
                        // failing the manifest.
                        dto.Duration = reader.TokenType == JsonTokenType.Number ? reader.GetDouble() : (double?)null;
                        break;
                    default:
                        // Unknown properties are skipped whole, including nested objects or
                        // arrays, so they do not disturb the scan.
                        reader.Skip();
                        break;
                }
            }
            return dto;
        }

        // Any other token, such as a number or array, is consumed and turned into a clip with no
        // file.
        reader.Skip();
        return new AnimationClipDto { File = null };
    }

    /// <summary>
    /// Serialization is not supported; only reading manifests is handled.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AnimationClipDto value, JsonSerializerOptions options)
        => throw new NotSupportedException("AnimationClipDto is read-only.");
}

// ─── TweakDto / OverlaySpecDto / SoundEntryDto ───────────────────────────────

internal sealed class TweakDto
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("min")] public double? Min { get; set; }
    [JsonPropertyName("max")] public double? Max { get; set; }
    [JsonPropertyName("step")] public double? Step { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    /// <summary>
    /// Entries may be null, because the list is typed string?.
    /// </summary>
    [JsonPropertyName("options")] public List<string?>? Options { get; set; }
    [JsonPropertyName("default")]
    [JsonConverter(typeof(PolymorphicDefaultConverter))]
    public TweakDefault? Default { get; set; }

    /// <summary>
    /// These helpers return null both when no default was given and when it has another kind: a
    /// default of "5" as a string gives DefaultNumber null and DefaultString "5".
    /// </summary>
    [JsonIgnore] public double? DefaultNumber => Default?.Number;
    [JsonIgnore] public bool? DefaultBool => Default?.Boolean;
    [JsonIgnore] public string? DefaultString => Default?.String;
}

internal sealed class OverlaySpecDto
{
    [JsonPropertyName("fields")] public List<string?>? Fields { get; set; }
    [JsonPropertyName("position")] public string? Position { get; set; }
}

internal sealed class SoundEntryDto
{
    [JsonPropertyName("file")] public string? File { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
}

// ─── SkinSizeDto ──────────────────────────────────────────────────────────────

internal sealed class SkinSizeDto
{
    [JsonPropertyName("width")] public int? Width { get; set; }
    [JsonPropertyName("height")] public int? Height { get; set; }
}

// ─── TweakDefault (polymorphic string/number/bool) ────────────────────────────

internal sealed record TweakDefault(double? Number, bool? Boolean, string? String);

/// <summary>
/// Sets exactly one of the record's three members from the JSON token kind; for example, true
/// becomes TweakDefault(null, true, null).
/// </summary>
internal sealed class PolymorphicDefaultConverter : JsonConverter<TweakDefault>
{
    public override TweakDefault? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Number  => new TweakDefault(reader.GetDouble(), null, null),
            JsonTokenType.True    => new TweakDefault(null, true, null),
            JsonTokenType.False   => new TweakDefault(null, false, null),
            JsonTokenType.String  => new TweakDefault(null, null, reader.GetString()),
            JsonTokenType.Null    => null,
            _                     => null,
        };

    public override void Write(Utf8JsonWriter writer, TweakDefault value, JsonSerializerOptions options)
    {
        // Writes the first member that is set, checking Number, then Boolean, then String; if none
        // is set, it writes a JSON null.
        if (value.Number.HasValue)  { writer.WriteNumberValue(value.Number.Value); return; }
        if (value.Boolean.HasValue) { writer.WriteBooleanValue(value.Boolean.Value); return; }
        if (value.String is not null) { writer.WriteStringValue(value.String); return; }
        writer.WriteNullValue();
    }
}
