/*
 * Covers how saved tweak values are merged with a manifest's tweak schema, and how TweakCoalescer
 * batches a stream of edits by timestamp into posts. Both tests compare the output as text, so key
 * order and value form are part of the contract.
 */
using System.Collections.Immutable;
using System.Text.Json;
using GardaBex.Skins;

namespace GardaBex.Tests.Skins;

public sealed class TweakTests
{
    /// <summary>
    /// Clone gives each value its own backing, so it does not depend on the parsed document.
    /// </summary>
    private static Dictionary<string, JsonElement> Json(string obj) =>
        JsonDocument.Parse(obj).RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());

    /// <summary>
    /// Sorts keys so a batch reads the same whatever its order. A null batch stays null, meaning
    /// nothing is posted.
    /// </summary>
    private static string? Show(IReadOnlyDictionary<string, JsonElement>? batch) =>
        batch is null ? null : string.Join(",", batch.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}"));

    [Fact]
    public void Resolver_keeps_compatible_saved_values_and_falls_back_to_defaults_in_schema_order()
    {
        var manifest = new SkinManifest("gardabex-skin/1", "neon", "Neon", "1.0.0", new SkinSize(100, 100), [], "default-card",
        [
            new TweakSchema.SliderTweak("speed", "Speed", 0, 2, 0.5, 0.1, "x"),
            new TweakSchema.ToggleTweak("glow", "Glow", true),
            new TweakSchema.SegmentTweak("mode", "Mode", ["calm", "wild"], "calm"),
            new TweakSchema.ColorTweak("tint", "Tint", "#D97757"),
            new TweakSchema.ColorTweak("edge", "Edge", "#FFFFFF"),
        ]);
        // Edge is a valid color and speed 1.5 lies within 0–2, so both are kept. "gone" is unknown
        // and dropped. "nope" is not a mode option and the string "false" is not a boolean, so
        // mode and glow take their defaults.
        var saved = Json("""{"edge":"#000000","gone":1,"mode":"nope","glow":"false","speed":1.5}""");

        // Keys come out in schema order, not in the order they were saved.
        Assert.Equal("""{"speed":1.5,"glow":true,"mode":"calm","tint":"#D97757","edge":"#000000"}""",
            TweakResolver.Resolve(manifest, saved).ToJson());
    }

    [Fact]
    public void Coalescer_posts_the_first_edit_then_folds_edits_inside_the_window_into_one_post()
    {
        // The window is 100. The edit at 0 posts at once, and the edits at 30 and 60 merge into
        // one pending batch where a later value wins. The drain at 99 is still inside the window.
        // At 100 the batch a=3,b=1 posts.
        var c = new TweakCoalescer(100);

        Assert.Equal("a=1", Show(c.Submit(Json("""{"a":1}"""), 0)));
        Assert.Null(c.Submit(Json("""{"a":2,"b":1}"""), 30));
        Assert.Null(c.Submit(Json("""{"a":3}"""), 60));
        Assert.Null(c.DrainPending(99));
        Assert.Equal("a=3,b=1", Show(c.DrainPending(100)));
        // At 150 the last post (at 100) is only 50 old, so the edit waits. At 200, 100 have
        // passed, so the new edit merges with the pending a=4 and posts at once. Nothing is left
        // for the drain at 400.
        Assert.Null(c.Submit(Json("""{"a":4}"""), 150));
        Assert.Equal("a=4,b=5", Show(c.Submit(Json("""{"b":5}"""), 200)));
        Assert.Null(c.DrainPending(400));
    }
}
