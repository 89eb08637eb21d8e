using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace GardaBex.Skins;

// The fallback skin page. It fills the window with a media stage and overlays the
// declared fields along the top or bottom edge. CSS scales the media to cover the window.
public static class DefaultSkinPage
{
    // The overlay-colour tweak's key: it drives the overlay text and nothing else.
    // The default page emits a data-bind-style that points --overlay-color at this tweak.
    public const string OverlayColorTweakKey = "overlay-color";

    // The operator-facing label for this tweak.
    public const string OverlayColorTweakLabel = "Overlay color";

    // The overlay fields shown when a skin declares no overlay.
    public static readonly ImmutableArray<string> DefaultFields = ["name", "project", "branch", "context"];

    /// <summary>
    /// Sets the display order of overlay fields and is the only set of names that produce markup.
    /// </summary>
    private static readonly ImmutableArray<string> CanonicalOrder =
        ["name", "project", "branch", "worktree", "context", "permissionMode", "model"];

    private const string Css = """
        html,body{margin:0;height:100%;width:100%;overflow:hidden;font-family:system-ui,-apple-system,Segoe UI,sans-serif;}
        .ab-stage{position:absolute;inset:0;z-index:0;}
        .ab-stage video,.ab-stage .gardabex-html-clip{position:absolute;inset:0;width:100%;height:100%;object-fit:cover;}
        .ab-overlay{position:absolute;left:0;right:0;z-index:1;padding:10px 12px;display:flex;flex-direction:column;gap:2px;color:var(--overlay-color,var(--ab-fg,#fff));pointer-events:none;}
        .ab-overlay.ab-bottom{bottom:0;background:linear-gradient(to top,rgba(0,0,0,0.66),rgba(0,0,0,0));}
        .ab-overlay.ab-top{top:0;background:linear-gradient(to bottom,rgba(0,0,0,0.66),rgba(0,0,0,0));}
        .ab-name{font-weight:600;font-size:13px;line-height:1.2;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;}
        .ab-sub{font-size:11px;line-height:1.3;color:var(--ab-subtle,#b8b8b8);overflow:hidden;text-overflow:ellipsis;white-space:nowrap;}
        .ab-context{margin-top:4px;}
        .ab-context .ab-bar{display:block;height:4px;border-radius:2px;background:rgba(255,255,255,0.18);overflow:hidden;}
        .ab-context .ab-fill{display:block;height:100%;width:calc(var(--pct,0) * 100%);background:var(--ab-status,var(--ab-fg,#fff));}
        """;

    public static string Build(SkinManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var position = manifest.Overlay?.Position ?? OverlayPosition.Bottom;
        // A declared overlay without fields falls back to the default four fields.
        var declared = manifest.Overlay?.Fields ?? DefaultFields;

        // Keep only the declared fields, in canonical order.
        var fields = ImmutableArray.ToImmutableArray(CanonicalOrder.Where(declared.Contains));
        // An empty field list, whether declared empty or made empty by filtering, renders no
        // overlay element at all, as does position None.
        var showOverlay = position != OverlayPosition.None && fields.Length > 0;

        var sb = new StringBuilder(2048);
        // No CSP meta tag: the page loads media from the skin's own folder.
        sb.Append("""
            <!doctype html><html><head><meta charset="utf-8">
            """);
        sb.Append("<style>").Append(Css).Append("</style></head>");
        // Theme foreground and subtle colours arrive as CSS variables; the overlay falls back to
        // --ab-fg, then white, when the tweak is unset.
        sb.Append("""<body data-bind-style="--ab-fg:theme.foreground,--ab-subtle:theme.subtle">""");
        // Starts empty; the data-stage marker is where the skin's media goes.
        sb.Append("""<div class="ab-stage" data-stage></div>""");
        if (showOverlay)
        {
            // Any position that is not Top, including Bottom, gets the bottom edge.
            var edge = position == OverlayPosition.Top ? "ab-top" : "ab-bottom";
            // The overlay-colour tweak drives --overlay-color.
            sb.Append("""<div class="ab-overlay """).Append(edge).Append("\" data-bind-style=\"--overlay-color:tweaks.")
              .Append(OverlayColorTweakKey).Append("\">");
            foreach (var f in fields)
            {
                sb.Append(FieldMarkup(f));
            }

            sb.Append("</div>");
        }

        sb.Append("</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Returns the markup for one field and an empty string for any name it does not know.
    /// </summary>
    private static string FieldMarkup(string field) => field switch
    {
        "name" => @"<div class=""ab-name"" data-bind=""name""></div>",
        "project" => @"<div class=""ab-sub"" data-bind=""project""></div>",
        "branch" => @"<div class=""ab-sub"" data-bind-hidden=""!branch"" data-bind=""branch""></div>",
        "worktree" => @"<div class=""ab-sub"" data-bind-hidden=""!worktree"" data-bind=""worktree""></div>",
        "context" => @"<div class=""ab-context""><span class=""ab-bar""><i class=""ab-fill"" data-bind-style=""--pct:context.percent""></i></span></div>",
        "permissionMode" => @"<div class=""ab-sub"" data-bind=""permissionMode.text""></div>",
        "model" => @"<div class=""ab-sub"" data-bind-hidden=""!model"" data-bind=""model""></div>",
        _ => string.Empty,
    };
}
