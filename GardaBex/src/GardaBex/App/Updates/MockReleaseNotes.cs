/*
 * Holds two HTML fragments as compile-time string constants, with no methods or state, so each
 * reference has the literal text compiled in at the point of use. Both are C# raw string literals:
 * the text begins on the line after the opening quotes, and the closing quotes sit at column zero,
 * so no leading whitespace is stripped, and the newline just before them is dropped. Neither
 * fragment has html, head or body elements, so whatever displays them has to supply the
 * surrounding document.
 */
namespace GardaBex.App.Updates;

/// <summary>
/// Sample release-notes HTML used as mock content for the current and the
/// advertised release.
/// </summary>
internal static class MockReleaseNotes
{
    /// <summary>
    /// Shaped as one h2 heading, then an h3 section of two paragraphs, then an h3 heading over a
    /// list of four earlier items.
    /// </summary>
    public const string CurrentHtml = """
<h2>What's new</h2>
<h3>Account sign-in (preview)</h3>
<p>Ixberix now has an <strong>Account</strong> button on the board chrome (top-right, next to Design). Sign in with a Clerk-managed account — your browser handles the password; Ixberix never sees it. The session is cached locally and survives offline for up to seven days before re-authentication is needed.</p>
<p><em>No feature is gated on being signed in.</em> Everything that worked before this release works the same whether you sign in or never open the Account dialog. Sign-in is the foundation for a future subscription tier; the decision of what (if anything) gets gated is a separate, deliberate change.</p>
<h3>Earlier highlights</h3>
<ul>
  <li>Draggable card surface with per-session live status</li>
  <li>Quota meter for session + week with stale-on-failure visual</li>
  <li>Built-in skin platform (default + rectangle skins)</li>
  <li>Velopack-backed auto-update channel</li>
</ul>
""";

    /// <summary>
    /// Lists releases from the highest version heading down: an h2 entry followed by three h3
    /// entries, each a paragraph plus a four-item list. The embedded double quotes, such as the
    /// style attribute on the last paragraph and the quoted phrase in a list item, need no
    /// escaping, because only a run of three quotes ends a raw literal. The last paragraph carries
    /// its own inline style, so it renders dimmed and with extra top margin wherever the HTML is
    /// shown.
    /// </summary>
    public const string AdvertisedHtml = """
<h2>v99.99.0 — Major rollup release</h2>
<p><em>Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua.</em> Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.</p>
<ul>
  <li>New What's New chrome button + dedicated page (replaces the transient toast)</li>
  <li>Release notes embedded in every <code>vpk pack</code> via <code>--releaseNotes</code></li>
  <li><code>LastSeenAdvertisedVersion</code> persisted so the badge stays cleared across restarts</li>
  <li>Quit-guard preserved through the new <code>Restart to apply</code> path</li>
</ul>

<h3>v1.3.0 — Card-skin polish</h3>
<p>Sed ut perspiciatis unde omnis iste natus error sit voluptatem accusantium doloremque laudantium, totam rem aperiam, eaque ipsa quae ab illo inventore veritatis et quasi architecto beatae vitae dicta sunt explicabo.</p>
<ul>
  <li>Technical + Cats reference skins shipped with the build</li>
  <li>Skin theme payload now exposes the active status palette to the WebView</li>
  <li>Failure panel inside the skin host: WebView crash no longer takes the whole card down</li>
  <li>Smoke-test fixes: transparency, channel, menu trim, chord placement</li>
</ul>

<h3>v1.2.0 — Quota + observability</h3>
<p>Nemo enim ipsam voluptatem quia voluptas sit aspernatur aut odit aut fugit, sed quia consequuntur magni dolores eos qui ratione voluptatem sequi nesciunt.</p>
<ul>
  <li>QuotaMeter now goes amber at 75% and red at 90% of the configured ceiling</li>
  <li>Probe ring-buffer dump on the 15 s REPL-prompt timeout for easier post-mortems</li>
  <li>Settings → Updates always shows the verbatim <code>LastCheckResult</code></li>
  <li>Per-session correlator GUID surfaced in the toast on hook IO errors</li>
</ul>

<h3>v1.1.0 — Worktree workflows</h3>
<p>Neque porro quisquam est, qui dolorem ipsum quia dolor sit amet, consectetur, adipisci velit, sed quia non numquam eius modi tempora incidunt ut labore et dolore magnam aliquam quaerat voluptatem.</p>
<ul>
  <li>One-click switch-worktree and switch-branch from the card context menu</li>
  <li><code>git worktree add</code> bundled into the New Session flow</li>
  <li>Errored sessions stay rebindable (no more "delete and recreate" round-trip)</li>
  <li>Inline validation for duplicate session names and malformed worktree paths</li>
</ul>

<p style="opacity:.7;margin-top:1.2em;">Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat. Duis aute irure dolor in reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur.</p>
""";
}
