/*
 * Hosts a WebView2 that loads a local diff page and talks to it only through JSON string messages.
 * Render, ReplaceFile, CollapseAll and ExpandAll serialize envelopes and send them through
 * PostOrQueue. PostOrQueue buffers them in _pending until the page posts "ready" and then flushes
 * them in order. Incoming messages are parsed in OnWebMessageReceived and turned into the public
 * callbacks for comment, expand and collapse actions. After Dispose sets _disposed, all outbound
 * calls become no-ops.
 */
using System.Text.Json;
using GardaBex.Core.ChangeView;
using GardaBex.Git;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace GardaBex.UI.ChangeView;

/// <summary>
/// The Changes surface's diff + basket pane, hosted in a WebView2 control that
/// lives as long as the UserControl. The asset page loads once from the app's
/// <c>ChangeView/Assets</c> folder via a virtual host name mapping; after that
/// the two sides speak plain JSON envelopes.
/// </summary>
internal sealed class WebView2DiffView : UserControl, IDisposable
{
    private const string VirtualHost = "gardabex-diff.local";

    private readonly WebView2 _webView;
    private readonly ILogger _logger;

    /// <summary>
    /// Becomes true on the first "ready" message and is never reset; until then every outbound
    /// envelope waits in _pending.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Loaded can be raised again when the control re-enters the visual tree, so this flag makes
    /// initialization run once.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Kept as an int so Dispose can flip it atomically with Interlocked.Exchange; 1 means
    /// disposed.
    /// </summary>
    private int _disposed;

    // Commands received from the asset (comment widget button activity).
    public Action<string, int, string, bool>? CommentUpserted { get; set; }
    /// <summary>
    /// CommentUpserted receives file, line, text and deleted flag, and CommentRemoved receives
    /// file, line and deleted flag; both are raised only from HandleComment.
    /// </summary>
    public Action<string, int, bool>? CommentRemoved { get; set; }
    /// <summary>
    /// Raised when the asset posts <c>{type:"expandFile", path}</c>; the host
    /// fetches the full content and sends a single-file envelope back.
    /// </summary>
    public Action<string>? FileExpandRequested { get; set; }
    /// <summary>
    /// Raised when the reader collapses a previously-expanded whole file.
    /// </summary>
    public Action<string>? FileCollapseRequested { get; set; }

    /// <summary>
    /// When false, no file is offered for whole-file expansion.
    /// </summary>
    public bool WholeFileExpansionEnabled { get; set; } = true;

    public WebView2DiffView(ILogger logger)
    {
        _logger = logger;
        _webView = new WebView2();
        // The browser core is not created here; that waits for Loaded, because it is initialized
        // asynchronously.
        Content = _webView;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized || _disposed == 1) return;
        // Set before the first await so that a Loaded raised during initialization does not start
        // a second one.
        _initialized = true;
        try
        {
            await _webView.EnsureCoreWebView2Async();
            var settings = _webView.CoreWebView2.Settings;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreDevToolsEnabled = false;
            // Subscribes before navigating so the page's "ready" message cannot arrive unheard.
            _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

            var assetsDir = Path.Combine(AppContext.BaseDirectory, "ChangeView", "Assets");
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                VirtualHost, assetsDir,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
            _webView.CoreWebView2.Navigate($"https://{VirtualHost}/diff.html?v=9");
        }
        catch (Exception ex)
        {
            // If this fails, _ready never becomes true, so later envelopes only accumulate in
            // _pending.
            _logger.Error(ex, "Diff WebView2 initialisation failed; Changes view will not render");
        }
    }

    /// <summary>
    /// Posts the whole diff model + comment list (inbound <c>render</c>).
    /// Queues until the asset posts <c>ready</c> on first load; re-renders
    /// always go straight through afterwards.
    /// </summary>
    public void Render(
        DiffModel model,
        IReadOnlyList<CommentBasketEntry> comments,
        IReadOnlyCollection<string> expandedPaths,
        IReadOnlyCollection<string> tooLargePaths)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(comments);
        ArgumentNullException.ThrowIfNull(expandedPaths);
        ArgumentNullException.ThrowIfNull(tooLargePaths);
        // After disposal the render request is dropped without error.
        if (_disposed == 1) return;
        var json = BuildRenderMessage(model, comments, expandedPaths, tooLargePaths, WholeFileExpansionEnabled);
        PostOrQueue(json);
    }

    private static string BuildRenderMessage(
        DiffModel model,
        IReadOnlyList<CommentBasketEntry> comments,
        IReadOnlyCollection<string> expandedPaths,
        IReadOnlyCollection<string> tooLargePaths,
        bool wholeFileEnabled)
    {
        // Lookups use ordinal comparison, so "src/A.cs" and "src/a.cs" count as different paths.
        var expanded = new HashSet<string>(expandedPaths, StringComparer.Ordinal);
        var tooLarge = new HashSet<string>(tooLargePaths, StringComparer.Ordinal);
        // Shape example:
        // {"type":"render","files":[...],"comments":[{"file":"a.cs","line":12,"text":"...","stale":false,"deleted":false}]};
        // property names keep the anonymous-type spelling.
        return JsonSerializer.Serialize(new
        {
            type = "render",
            files = model.Files.Select(f =>
                SerializeFile(f, expanded.Contains(f.Path), tooLarge.Contains(f.Path), wholeFileEnabled)),
            comments = comments.Select(c => new
            {
                file = c.FilePath,
                line = c.Line,
                text = c.Comment,
                stale = c.IsStale,
                // Drives the client-side treatment of comments on deleted lines.
                deleted = c.OnDeletedLine,
            }),
        });
    }

    /// <summary>
    /// Single-file envelope: the host posts this after an expand-full
    /// completion so only that file redraws. Queues until <c>ready</c> like
    /// every outbound message.
    /// </summary>
    public void ReplaceFile(DiffFile file, bool expanded, bool tooLarge)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (_disposed == 1) return;
        var payload = new { type = "fileModel", file = SerializeFile(file, expanded, tooLarge, WholeFileExpansionEnabled) };
        PostOrQueue(JsonSerializer.Serialize(payload));
    }

    /// <summary>Bulk collapse-all envelope.</summary>
    public void CollapseAll()
    {
        if (_disposed == 1) return;
        PostOrQueue("{\"type\":\"collapseAll\"}");
    }

    private void PostOrQueue(string json)
    {
        // Example: a Render before the page is ready is queued, and when "ready" arrives it is
        // sent ahead of any later message.
        if (_ready)
        {
            TryPost(json);
        }
        else
        {
            _pending.Enqueue(json);
        }
    }

    private void TryPost(string json)
    {
        try
        {
            // The page receives a plain string and has to parse the JSON itself.
            _webView.CoreWebView2.PostWebMessageAsString(json);
        }
        catch (Exception ex)
        {
            // Disposed or torn-down WebView2: the message is simply discarded.
            _logger.Debug(ex, "Diff view outbound post failed");
        }
    }

    private readonly Queue<string> _pending = new();

    private void OnWebMessageReceived(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
    {
        string raw;
        try
        {
            // This throws when the page posted a non-string value, and that message is then
            // skipped.
            raw = args.TryGetWebMessageAsString();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Diff view: could not read web message");
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            // A message with no "type" property is ignored without logging.
            if (!doc.RootElement.TryGetProperty("type", out var typeProp)) return;
            var type = typeProp.GetString();
            switch (type)
            {
                case "ready":
                    // Setting the flag before draining means any PostOrQueue call from here on
                    // posts directly; a repeated "ready" just drains an empty queue.
                    _ready = true;
                    while (_pending.Count > 0) TryPost(_pending.Dequeue());
                    break;
                case "comment":
                    HandleComment(doc.RootElement);
                    break;
                case "expandFile":
                {
                    var path = TryGetPath(doc.RootElement);
                    // A missing or empty path drops the request without invoking the callback.
                    if (path is not null) FileExpandRequested?.Invoke(path);
                    break;
                }
                case "collapseFile":
                {
                    var path = TryGetPath(doc.RootElement);
                    if (path is not null) FileCollapseRequested?.Invoke(path);
                    break;
                }
                default:
                    _logger.Debug("Diff view: unknown message type {Type}", type);
                    break;
            }
        }
        catch (JsonException)
        {
            _logger.Debug("Diff view: malformed web message: {Raw}", raw);
        }
        catch (InvalidOperationException ex)
        {
            // A field of the wrong JSON type, such as a numeric "type" or "file", drops the message.
            _logger.Debug(ex, "Diff view: web message with a wrong-typed field: {Raw}", raw);
        }
    }

    private static string? TryGetPath(JsonElement root)
    {
        // GetString throws InvalidOperationException on a non-string "path", which the caller's
        // catch handles.
        var path = root.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : null;
        return string.IsNullOrEmpty(path) ? null : path;
    }

    private void HandleComment(JsonElement root)
    {
        var action = root.TryGetProperty("action", out var a) ? a.GetString() : null;
        var file = root.TryGetProperty("file", out var f) ? f.GetString() : null;
        if (string.IsNullOrEmpty(file)) return;
        // The line must be a JSON number that fits in Int32, so 12.5 or "12" drops the message.
        if (!root.TryGetProperty("line", out var l) || !l.TryGetInt32(out var line)) return;
        // Pass the deleted-line flag through when the asset provides it
        // (absent => false).
        var deleted = false;
        // Only a literal JSON true counts; the string "true" or the number 1 leaves the flag
        // false.
        if (root.TryGetProperty("deleted", out var d) && d.ValueKind == JsonValueKind.True)
        {
            deleted = true;
        }

        // Actions other than "add" and "remove", including a missing action, do nothing.
        switch (action)
        {
            case "add":
                // A missing or JSON-null text is passed on as an empty string.
                var text = root.TryGetProperty("text", out var t) ? t.GetString() ?? string.Empty : string.Empty;
                CommentUpserted?.Invoke(file, line, text, deleted);
                break;
            case "remove":
                CommentRemoved?.Invoke(file, line, deleted);
                break;
        }
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so only the first call gets past this check.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try
        {
            // CoreWebView2 stays null if initialization never completed, in which case only Close
            // runs.
            if (_webView.CoreWebView2 is not null)
            {
                _webView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
            }
            _webView.Close();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Diff view dispose failed");
        }
    }

    public void ExpandAll()
    {
        if (_disposed == 1) return;
        PostOrQueue("{\"type\":\"expandAll\"}");
    }

    /// <summary>
    /// Example for expandable: a text file with two hunks and expansion enabled gives true, while a
    /// binary file or one with zero hunks gives false regardless of the setting.
    /// </summary>
    private static object SerializeFile(DiffFile f, bool expanded, bool tooLarge, bool wholeFileEnabled) => new
    {
        path = f.Path,
        oldPath = f.OldPath,
        changeKind = f.ChangeKind.ToString(),
        isBinary = f.IsBinary,
        expandable = wholeFileEnabled && !f.IsBinary && f.Hunks.Count > 0,
        expanded,
        tooLarge,
        hunks = f.Hunks.Select(h => new
        {
            header = h.Header,
            lines = h.Lines.Select(l => new
            {
                kind = l.Kind switch
                {
                    DiffLineKind.Added => "add",
                    DiffLineKind.Deleted => "remove",
                    _ => "context",
                },
                text = l.Content,
                oldLine = l.OldLineNumber,
                newLine = l.NewLineNumber,
                origin = l.Origin switch
                {
                    DiffOrigin.Uncommitted => "uncommitted",
                    _ => "committed",
                },
            }),
        }),
    };
}
