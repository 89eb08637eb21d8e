using System;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace GardaBex.Skins;

/// <summary>Skin runtime failure record.</summary>
public sealed record SkinRuntimeFailure(string SkinId, DateTimeOffset Timestamp, string Kind, string Message);
/// <summary>Serializes a states dictionary to compact JSON.
/// Keys are written in the dictionary's iteration order.
/// For each state: { animations: [{file, duration?}], cycle: "sequence"|"timed"|
/// "per-entry", interval?: number, random: bool }. No whitespace.
/// Boolean fields emitted as JSON true/false. cycle always present.</summary>
public static class SkinStatesSerializer
{
    /// <summary>Serialize the states dictionary to JSON. Returns "{}" for empty.</summary>
    public static string Serialize(ImmutableDictionary<string, AnimationState> states)
    {
        ArgumentNullException.ThrowIfNull(states);
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            // No ordering is imposed here, so key order follows whatever the immutable dictionary
            // yields, which is not insertion order.
            foreach (var (name, state) in states)
            {
                writer.WritePropertyName(name);
                WriteState(writer, state);
            }
            writer.WriteEndObject();
        }
        // The writer is disposed before this read, which flushes its buffered bytes into the
        // stream; reading inside the using block could return truncated or empty JSON.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteState(Utf8JsonWriter writer, AnimationState state)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("animations");
        writer.WriteStartArray();
        foreach (var a in state.Animations)
        {
            writer.WriteStartObject();
            writer.WriteString("file", a.File);
            // A null duration omits the property entirely rather than writing null.
            if (a.Duration is int d)
                writer.WriteNumber("duration", d);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // An undefined CycleMode value falls back to "sequence", so cycle is never missing.
        writer.WriteString("cycle", CycleWireName(state.Cycle));
        if (state.Interval is int interval)
            writer.WriteNumber("interval", interval);
        writer.WriteBoolean("random", state.Random);
        writer.WriteEndObject();
    }

    // Map CycleMode back to wire name ("per-entry", not "per_entry").
    private static string CycleWireName(CycleMode cycle) => cycle switch
    {
        CycleMode.Sequence => "sequence",
        CycleMode.Timed => "timed",
        CycleMode.PerEntry => "per-entry",
        _ => "sequence",
    };
}
