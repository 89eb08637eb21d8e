/*
 * Pins the exact JSON written for a session contract and a theme payload, and the markup
 * DefaultSkinPage builds from a manifest's overlay spec. Each assertion compares a whole string,
 * so renaming a field, reordering or changing an omission rule breaks it.
 */
using System.Text.RegularExpressions;
using GardaBex.Skins;

namespace GardaBex.Tests.Skins;

public sealed class SkinPageAndPayloadTests
{
    [Fact]
    public void Session_contract_and_theme_payload_serialize_with_their_fixed_names()
    {
        // The arguments not passed here (branchReconciling, branchLookupFailed, effort,
        // accentColor, backgroundTaskCount) must appear in the output with false, null and 0.
        var contract = new SessionContractV1("s1", 42, "café", "Running", 1700, "/w", "~/w", "main", null,
            new SessionContractContext(0.5, false, "50%"), new SessionContractPermissionMode("!", "plan", "info"),
            false, true, "Ctrl+1", Model: "opus", Unseen: true);

        // Names are camelCase, null members are written out rather than dropped, and "café" stays
        // unescaped in the output.
        Assert.Equal(
            """{"id":"s1","colorHue":42,"name":"café","status":"Running","statusChangedAt":1700,"workingDirectory":"/w","workingDirectoryDisplay":"~/w","branch":"main","worktree":null,"context":{"percent":0.5,"isStale":false,"label":"50%"},"permissionMode":{"glyph":"!","text":"plan","severity":"info"},"justCleared":false,"notifyOnFinish":true,"slotChord":"Ctrl+1","branchReconciling":false,"branchLookupFailed":false,"model":"opus","effort":null,"accentColor":null,"backgroundTaskCount":0,"unseen":true}""",
            SessionContractSerializer.Serialize(contract));
        // The resolver returns "#" plus the resource key, so each value shows which brush feeds
        // it. Running and Starting both read StatusStartingBrush, and isDark false gives mode
        // "light".
        Assert.Equal(
            """{"isDark":false,"mode":"light","background":"#BoardBackgroundBrush","foreground":"#SkinForegroundBrush","subtle":"#SubtleTextBrush","accent":"#SkinAccentBrush","critical":"#StatusErroredBrush","statuses":{"Stopped":"#StatusStoppedBrush","Starting":"#StatusStartingBrush","Running":"#StatusStartingBrush","Waiting":"#StatusWaitingBrush","Working":"#StatusWorkingBrush","WaitingForPermission":"#StatusPermissionBrush","Errored":"#StatusErroredBrush"}}""",
            ThemePayloadSerializer.Serialize(ThemePayloadBuilder.Build(false, key => "#" + key)));
        // An empty color for SkinAccentBrush makes Build throw instead of emitting a blank accent.
        Assert.Throws<InvalidOperationException>(() => ThemePayloadBuilder.Build(true, key => key == "SkinAccentBrush" ? "" : "#000000"));
    }

    /// <summary>
    /// With no overlay spec, the page falls back to the bottom edge with name, project and branch,
    /// plus the context-percent variable. "model,cpu,name" binds only name then model, so cpu is
    /// dropped and canonical order wins. Position None gives no edge class and no bindings.
    /// </summary>
    [Theory]
    [InlineData(null, OverlayPosition.Top, "ab-bottom", "name,project,branch")]
    [InlineData("model,cpu,name", OverlayPosition.Top, "ab-top", "name,model")]
    [InlineData("name", OverlayPosition.None, "", "")]
    public void Default_page_overlays_the_declared_fields_in_canonical_order_at_the_declared_edge(
        string? fields, OverlayPosition position, string edge, string binds)
    {
        var manifest = new SkinManifest("gardabex-skin/2", "neon", "Neon", "1.0.0", new SkinSize(100, 100), [], "", [])
        {
            Overlay = fields is null ? null : new OverlaySpec([.. fields.Split(',')], position),
        };

        var page = DefaultSkinPage.Build(manifest);

        // On a failed match Groups[1].Value is the empty string, which the None case expects.
        Assert.Equal(edge, Regex.Match(page, "ab-overlay (ab-\\w+)").Groups[1].Value);
        Assert.Equal(binds, string.Join(",", Regex.Matches(page, "data-bind=\"(\\w+)\"").Select(m => m.Groups[1].Value)));
        // The --pct:context.percent style appears only on the page built without an overlay spec.
        Assert.Equal(fields is null, page.Contains("--pct:context.percent"));
    }
}
