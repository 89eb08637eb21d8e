using System.Buffers;
using System.Collections.Immutable;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace GardaBex.Skins;

/// <summary>
/// The post-resolution tweak values for a skin selection: the schema's defaults, overridden per-key by
/// whatever the user has saved if the saved shape is compatible with the schema (an incompatible saved
/// value simply resolves to its default).
///
/// Carries immutable entries whose order matches the schema's declaration order, so the JSON rendering
/// is byte-stable across re-resolves.
/// </summary>
public sealed class ResolvedTweaks
{
    public ResolvedTweaks(ImmutableArray<KeyValuePair<string, JsonElement>> entries)
    {
        Entries = entries;
    }

    /// <summary>Schema-ordered key→value entries (defaults overridden per saved compatibility).</summary>
    public ImmutableArray<KeyValuePair<string, JsonElement>> Entries { get; }

    /// <summary>Cheap count of the ordered entries.</summary>
    public int Count => Entries.Length;

    /// <summary>Case-sensitive lookup; returns false on a key absent from the schema.</summary>
    public bool TryGetValue(string key, out JsonElement value)
    {
        // A linear scan in schema order. If the entries held a duplicate key, the first one would
        // win.
        foreach (var kv in Entries)
        {
            if (string.Equals(kv.Key, key, StringComparison.Ordinal))
            {
                value = kv.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Byte-stable canonical JSON object rendering in schema order with no whitespace, written with
    /// <see cref="JavaScriptEncoder.UnsafeRelaxedJsonEscaping"/>. Returns <c>{}</c> when there are no entries.
    /// </summary>
    public string ToJson()
    {
        // IsDefaultOrEmpty also covers a default (uninitialised) array, which would otherwise
        // throw when enumerated.
        if (Entries.IsDefaultOrEmpty)
        {
            return "{}";
        }

        var buffer = new ArrayBufferWriter<byte>();
        // The writer must be disposed (flushed) before reading the buffer, or WrittenSpan may miss
        // trailing bytes.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Indented = false }))
        {
            writer.WriteStartObject();
            foreach (var kv in Entries)
            {
                writer.WritePropertyName(kv.Key);
                kv.Value.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }
}

/// <summary>
/// Pure resolver merging a manifest's tweak schema with a user's saved overrides into a deterministic
/// <see cref="ResolvedTweaks"/> — schema order, schema-default fallback per key, saved override accepted
/// only when type-compatible with the schema (mismatched/unknown saved entries silently fall through to
/// the declared default).
/// Compatibility rules:
/// <list type="bullet">
/// <item><description>slider — saved value must be a JSON number.</description></item>
/// <item><description>toggle — saved value must be a JSON <c>true</c>/<c>false</c>.</description></item>
/// <item><description>segment — saved value must be a JSON string present in <c>tweak.Options</c>.</description></item>
/// <item><description>color — saved value must be a JSON string (no CSS-syntax check is made here).</description></item>
/// </list>
/// </summary>
public static class TweakResolver
{
    /// <summary>Resolves the schema ⊕ overrides merge; <paramref name="overrides"/> is the user's
    /// last-saved per-skin object (empty for a skin never adjusted). Key comparison follows the
    /// overrides dictionary's own comparer.</summary>
    public static ResolvedTweaks Resolve(SkinManifest manifest, IReadOnlyDictionary<string, JsonElement> overrides)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(overrides);

        if (manifest.Tweaks.IsDefaultOrEmpty)
        {
            return new ResolvedTweaks(ImmutableArray<KeyValuePair<string, JsonElement>>.Empty);
        }

        var builder = ImmutableArray.CreateBuilder<KeyValuePair<string, JsonElement>>(manifest.Tweaks.Length);
        // Only schema keys are emitted, so saved keys absent from the schema are dropped and
        // output order follows the manifest.
        foreach (var tweak in manifest.Tweaks)
        {
            JsonElement resolved;
            // A saved value of the wrong kind falls back to the default silently. Example: a
            // toggle saved as the string "true" resolves to the schema's bool.
            if (overrides.TryGetValue(tweak.Key, out var saved) && IsCompatible(tweak, saved))
            {
                // Clone detaches the element from the overrides' JsonDocument, so the result
                // survives disposal of that document.
                resolved = saved.Clone();
            }
            else
            {
                resolved = DefaultAsJson(tweak);
            }

            builder.Add(new KeyValuePair<string, JsonElement>(tweak.Key, resolved));
        }

        return new ResolvedTweaks(builder.ToImmutable());
    }

    private static bool IsCompatible(TweakSchema tweak, JsonElement value)
    {
        return tweak switch
        {
            TweakSchema.SliderTweak => value.ValueKind == JsonValueKind.Number,
            TweakSchema.ToggleTweak => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            TweakSchema.SegmentTweak seg => value.ValueKind == JsonValueKind.String && seg.Options.Contains(value.GetString() ?? string.Empty, StringComparer.Ordinal),
            TweakSchema.ColorTweak => value.ValueKind == JsonValueKind.String,
            _ => false,
        };
    }

    private static JsonElement DefaultAsJson(TweakSchema tweak)
    {
        switch (tweak)
        {
            case TweakSchema.SliderTweak s:
            {
                // "R" with the invariant culture gives a round-trippable, dot-decimal number, so
                // the text parses as JSON in any locale. Example: 0.5 gives "0.5", not "0,5".
                var raw = s.Default.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                return JsonDocument.Parse(raw).RootElement.Clone();
            }

            case TweakSchema.ToggleTweak t:
            {
                var raw = t.Default ? "true" : "false";
                return JsonDocument.Parse(raw).RootElement.Clone();
            }

            case TweakSchema.SegmentTweak seg:
            {
                // Serializing through JSON quotes and escapes the string, so the default parses
                // back as a JSON string.
                var raw = JsonSerializer.Serialize(seg.Default);
                return JsonDocument.Parse(raw).RootElement.Clone();
            }

            case TweakSchema.ColorTweak col:
            {
                var raw = JsonSerializer.Serialize(col.Default);
                return JsonDocument.Parse(raw).RootElement.Clone();
            }

            default:
                // An unrecognised tweak kind resolves to JSON null. IsCompatible returns false for
                // it, so saved values are never used.
                return JsonDocument.Parse("null").RootElement.Clone();
        }
    }
}
