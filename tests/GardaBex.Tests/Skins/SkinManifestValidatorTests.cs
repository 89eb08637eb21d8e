/*
 * Tests the skin manifest validator. The theory starts from a baseline v1 or v2 manifest,
 * overwrites top-level keys with a one-rule patch, and expects `Parse` to return an `Error` naming
 * the exact field path, such as `states.*.animations[0]` or `tweaks[1].key`. The two facts parse
 * whole v2 manifests instead. They check how fractional seconds are turned into whole numbers and
 * how each section maps onto the typed model.
 */
using System.Text.Json.Nodes;
using GardaBex.Core.Notifications;
using GardaBex.Skins;

namespace GardaBex.Tests.Skins;

public sealed class SkinManifestValidatorTests
{
    /// <summary>
    /// Schema 1 baseline: it declares `renders` and `fallback`, so the v1-only cases patch these
    /// keys.
    /// </summary>
    private const string V1 = """{"schema":"gardabex-skin/1","id":"neon","name":"Neon","version":"1.0.0","size":{"width":200,"height":120},"renders":["Running"],"fallback":"default-card"}""";
    /// <summary>
    /// Schema 2 baseline: it replaces `renders` with a `states` map whose `*` entry holds one clip,
    /// so the v2 cases patch inside `states`.
    /// </summary>
    private const string V2 = """{"schema":"gardabex-skin/2","id":"neon","name":"Neon","version":"1.0.0","size":{"width":200,"height":120},"states":{"*":{"animations":["idle.webm"]}}}""";

    /// <summary>
    /// Each case breaks a single rule, so the reported field shows which check fired. For example,
    /// width 49 and height 501 fail, while the full-model fact below accepts 50 and 500. A null
    /// array element or a null object is reported at the first member it lacks, such as
    /// `tweaks[0].type` or `sounds.turn-end.file`.
    /// </summary>
    [Theory]
    [InlineData(false, """{"size":{"width":49,"height":120}}""", "size.width")]
    [InlineData(false, """{"size":{"width":200,"height":501}}""", "size.height")]
    [InlineData(false, """{"renders":["Running","Bogus"]}""", "renders")]
    [InlineData(false, """{"fallback":"neon"}""", "fallback")]
    [InlineData(true, """{"renders":["Running"]}""", "renders")]
    [InlineData(true, """{"states":{"Idle":{"animations":["a.webm"]}}}""", "states.Idle")]
    [InlineData(true, """{"states":{"Running":{"animations":[]}}}""", "states.Running.animations")]
    [InlineData(true, """{"states":{"*":{"animations":["a.gif"]}}}""", "states.*.animations[0]")]
    [InlineData(true, """{"states":{"*":{"animations":[null]}}}""", "states.*.animations[0]")]
    [InlineData(true, """{"states":{"*":null}}""", "states.*.animations")]
    [InlineData(true, """{"states":{"*":{"animations":[{"file":"a.webm","duration":0}]}}}""", "states.*.animations[0].duration")]
    [InlineData(true, """{"states":{"*":{"animations":["a.webm"],"cycle":"loop"}}}""", "states.*.cycle")]
    [InlineData(true, """{"states":{"*":{"animations":["a.webm"],"interval":-1}}}""", "states.*.interval")]
    [InlineData(true, """{"overlay":{"fields":["name","cpu"]}}""", "overlay.fields[1]")]
    [InlineData(true, """{"overlay":{"position":"left"}}""", "overlay.position")]
    [InlineData(false, """{"tweaks":[{"type":"knob","key":"a","label":"A"}]}""", "tweaks[0].type")]
    [InlineData(false, """{"tweaks":[null]}""", "tweaks[0].type")]
    [InlineData(false, """{"tweaks":[{"type":"toggle","key":"a","label":"A","default":true},{"type":"toggle","key":"a","label":"B","default":false}]}""", "tweaks[1].key")]
    [InlineData(false, """{"tweaks":[{"type":"toggle","key":"a","label":" ","default":true}]}""", "tweaks[0].label")]
    [InlineData(false, """{"tweaks":[{"type":"slider","key":"a","label":"A","min":5,"max":1,"default":3}]}""", "tweaks[0].max")]
    [InlineData(false, """{"tweaks":[{"type":"slider","key":"a","label":"A","min":0,"max":10,"default":11}]}""", "tweaks[0].default")]
    [InlineData(false, """{"tweaks":[{"type":"slider","key":"a","label":"A","min":0,"max":10,"default":5,"step":0}]}""", "tweaks[0].step")]
    [InlineData(false, """{"tweaks":[{"type":"toggle","key":"a","label":"A","default":"true"}]}""", "tweaks[0].default")]
    [InlineData(false, """{"tweaks":[{"type":"segment","key":"a","label":"A","options":["x","x"],"default":"x"}]}""", "tweaks[0].options")]
    [InlineData(false, """{"tweaks":[{"type":"segment","key":"a","label":"A","options":["x","y"],"default":"z"}]}""", "tweaks[0].default")]
    [InlineData(false, """{"tweaks":[{"type":"color","key":"a","label":"A","default":"#fff"}]}""", "tweaks[0].default")]
    [InlineData(false, """{"sounds":{"done":{"file":"a.wav","label":"A"}}}""", "sounds.done")]
    [InlineData(false, """{"sounds":{"turn-end":{"file":"a.mp3","label":"A"}}}""", "sounds.turn-end.file")]
    [InlineData(false, """{"sounds":{"turn-end":null}}""", "sounds.turn-end.file")]
    [InlineData(false, """{"sounds":{"turn-end":{"file":"../a.wav","label":"A"}}}""", "sounds.turn-end.file")]
    [InlineData(false, """{"sounds":{"errored":{"file":"a.wav"}}}""", "sounds.errored.label")]
    [InlineData(true, """{"rendersAccentColor":"yes"}""", "rendersAccentColor")]
    public void A_manifest_breaking_one_rule_fails_at_that_field(bool v2, string patch, string field)
    {
        // The patch replaces whole top-level values rather than merging them, so
        // `{"states":{"*":null}}` drops the baseline's animations entirely.
        var manifest = JsonNode.Parse(v2 ? V2 : V1)!.AsObject();
        foreach (var (key, value) in JsonNode.Parse(patch)!.AsObject())
        {
            // The patch's nodes already belong to the patch object, and a `JsonNode` can have only
            // one parent, so each value is cloned before it is attached; the `?.` keeps a JSON
            // null as null.
            manifest[key] = value?.DeepClone();
        }

        // The edited tree is serialised back to text because `Parse` takes a string, as the other
        // tests pass one.
        var error = Assert.IsType<SkinManifestResult.Error>(SkinManifestValidator.Parse(manifest.ToJsonString(), "neon"));
        Assert.Equal(field, error.Field);
    }

    [Fact]
    public void A_duration_or_interval_under_a_second_stays_positive()
    {
        const string json = """
            {"schema":"gardabex-skin/2","id":"neon","name":"Neon","version":"1.0.0","size":{"width":200,"height":120},
             "states":{"*":{"animations":[{"file":"a.webm","duration":0.3}],"cycle":"timed","interval":0.5}}}
            """;

        // `Assert.IsType` both checks for success and unwraps the `Ok` case, so the manifest can
        // be read in one expression.
        var state = Assert.IsType<SkinManifestResult.Ok>(SkinManifestValidator.Parse(json, "neon")).Manifest.States!["*"];

        // A duration of 0.3 and an interval of 0.5 both come out as 1, not 0, so sub-second values
        // never become zero.
        Assert.Equal((1, 1), (state.Animations[0].Duration, state.Interval));
    }

    [Fact]
    public void A_full_v2_manifest_parses_into_its_model()
    {
        const string json = """
            {"schema":"gardabex-skin/2","id":"neon","name":"Neon","version":"1.2.3","size":{"width":50,"height":500},
             "states":{"Running":{"animations":["run.webm",{"file":"clips/b.mp4","duration":2.5}],"cycle":"timed","interval":4.5,"random":true}},
             "overlay":{"fields":["model","name"]},
             "tweaks":[{"type":"slider","key":"speed","label":"Speed","min":0,"max":2,"default":1},
                       {"type":"toggle","key":"glow","label":"Glow","default":true},
                       {"type":"segment","key":"mode","label":"Mode","options":["calm","wild"],"default":"wild"},
                       {"type":"color","key":"tint","label":"Tint","default":"#D97757"}],
             "sounds":{"permission-gate":{"file":"sfx\\ask.wav","label":"Ask"}},
             "rendersAccentColor":true}
            """;

        // The id in the text is "neon" but the second argument is "Neon", and the parse still
        // succeeds.
        var m = Assert.IsType<SkinManifestResult.Ok>(SkinManifestValidator.Parse(json, "Neon")).Manifest;

        // 50 and 500 are the smallest width and largest height the theory's 49 and 501 cases sit
        // just outside.
        Assert.Equal(new SkinSize(50, 500), m.Size);
        var running = m.States!["Running"];
        // A bare string becomes a clip with a null duration; 2.5 comes out as 2.
        Assert.Equal(new AnimationClip[] { new("run.webm", null), new("clips/b.mp4", 2) }, running.Animations.ToArray());
        // The interval of 4.5 comes out as 4, the same as durations.
        Assert.Equal((CycleMode.Timed, 4, true), (running.Cycle, running.Interval, running.Random));
        Assert.Equal(["model", "name"], m.Overlay!.Fields.ToArray());
        // The overlay gives no position, so this is the value used when it is absent.
        Assert.Equal(OverlayPosition.Bottom, m.Overlay.Position);
        // Tweaks compare by record equality, so every member must match, including those the JSON
        // leaves out.
        Assert.Equal(new TweakSchema.SliderTweak("speed", "Speed", 0, 2, 1, 1, null!), m.Tweaks[0]);
        Assert.Equal(new TweakSchema.ToggleTweak("glow", "Glow", true), m.Tweaks[1]);
        var segment = Assert.IsType<TweakSchema.SegmentTweak>(m.Tweaks[2]);
        Assert.Equal(["calm", "wild"], segment.Options.ToArray());
        Assert.Equal("wild", segment.Default);
        Assert.Equal(new TweakSchema.ColorTweak("tint", "Tint", "#D97757"), m.Tweaks[3]);
        // The JSON `"sfx\\ask.wav"` holds a backslash that comes out as a forward slash, and the
        // key `permission-gate` maps to the `PermissionGate` notification kind.
        Assert.Equal(KeyValuePair.Create(FinishNotificationKind.PermissionGate, new SkinManifestSound("sfx/ask.wav", "Ask")), Assert.Single(m.Sounds!));
        Assert.True(m.RendersAccentColor);
    }
}
