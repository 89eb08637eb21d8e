using System.Text;
using System.Text.Json;
using GardaBex.ConPty;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace GardaBex.UI.Terminal;

/// <summary>
/// xterm.js terminal hosted inside a WinUI 3 <see cref="UserControl"/>.
/// Wraps the WebView2 runtime. Implements <see cref="ITerminalView"/>.
/// </summary>
internal sealed class WebView2TerminalView : UserControl, ITerminalView, IDisposable
{
    private readonly WebView2 _webView;
    private readonly ILogger _logger;
    private readonly TerminalSessionMux _mux;
    private int _disposed;

    // ---------- allowed context-menu items ----------------------------------

    private static readonly HashSet<string> AllowedContextMenuItems = new(StringComparer.Ordinal)
    {
        "copy", "paste", "selectAll",
    };

    // ---------- per-session context routing ---------------------------------

    /// <summary>Session bound via <see cref="SetContextRouting"/>.</summary>
    private Guid _attachedSessionId;

    /// <summary>Per-session context router passed in from <see cref="TerminalView"/>.</summary>
    private IContextRouter? _contextRouter;

    // ---------- per-session resize debounce ---------------------------------

    /// <summary>Per-session debounce state, kept here so the shared mux is terminal-protocol-free.</summary>
    private sealed class ResizeDebounceState
    {
        public int PendingCols;
        public int PendingRows;
        public DispatcherTimer? Timer;
    }

    /// <summary>Resize debounce state, keyed by session id.</summary>
    private readonly Dictionary<Guid, ResizeDebounceState> _resizeStates = new();

    // ---------- initialSubmitInverted wire-up hook --------------------------

    /// <summary>Set at ctor time from the factory's value; sent to xterm on every "ready".</summary>
    private bool _pendingInitialSubmitInverted;

    /// <summary>
    /// Set by <see cref="Focus"/>; while set, the WebView2 <c>ready</c>
    /// handler issues the focus again.
    /// </summary>
    private bool _focusPending;

    /// <summary>
    /// Fifteen-second window handed to the arbiter that decides when an alt-buffer report triggers
    /// a restart of the visible session.
    /// </summary>
    private readonly AltBufferRestartArbiter _altBuffer = new(TimeSpan.FromSeconds(15));

    // ---------- events ------------------------------------------------------

    public event EventHandler<TerminalResizedEventArgs>? Resized;

    /// <inheritdoc />
    public Action<Guid>? CollapseOnSubmit { get; set; }

    /// <inheritdoc />
    public Action? Minimize { get; set; }

    /// <inheritdoc />
    public Action<int>? RecallSlot { get; set; }

    /// <inheritdoc />
    public Action<Guid>? Interrupt { get; set; }

    /// <inheritdoc />
    public Action<Guid>? RestartSession { get; set; }

    // ---------- construction ------------------------------------------------

    internal WebView2TerminalView(ILogger logger, IDispatcher dispatcher, bool initialSubmitInverted = false)
    {
        _logger = logger;
        _pendingInitialSubmitInverted = initialSubmitInverted;
        _webView = new WebView2();
        Content = _webView;

        // The mux posts through PostToWebView, which reaches CoreWebView2. Anything it posts
        // before OnLoaded has finished initialising has no core to post to.
        _mux = new TerminalSessionMux(PostToWebView, dispatcher, logger);

        // WebView2 initialisation waits for Loaded, because the control needs to be in the visual
        // tree before the core can be created.
        Loaded += OnLoaded;
    }

    // ---------- ITerminalView implementation --------------------------------

    public void SetContextRouting(Guid sessionId, IContextRouter? contextRouter)
    {
        // Attach reads this id, so routing has to be set first. Calling it again rebinds this view
        // to another session.
        _attachedSessionId = sessionId;
        _contextRouter = contextRouter;
    }

    public void Attach(IPtySession session)
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, this);
        ArgumentNullException.ThrowIfNull(session);

        // The instance's session id comes from SetContextRouting (set by TerminalView).
        var sessionId = _attachedSessionId;
        // Without a prior SetContextRouting the id is still empty. Attach then logs and does
        // nothing, rather than registering the session under an empty key.
        if (sessionId == Guid.Empty)
        {
            _logger.Warning(
                "WebView2TerminalView.Attach called without prior SetContextRouting; " +
                "no per-session instance can be created. Caller must SetContextRouting first.");
            return;
        }

        // The stream start is only recorded when the mux accepts the attach. A rejected attach
        // leaves the arbiter's state for that session untouched.
        if (_mux.Attach(sessionId, session))
        {
            // A successful attach marks the stream start for the alt-buffer arbiter.
            _altBuffer.NoteStreamStarted(sessionId, DateTime.UtcNow);
        }
    }

    public void Detach()
    {
        if (_disposed == 1)
        {
            return;
        }

        _mux.Detach();
    }

    /// <summary>
    /// Tears down a per-session instance that is no longer needed (card window destroyed).
    /// </summary>
    public void RemoveSession(Guid sessionId)
    {
        if (_disposed == 1)
        {
            return;
        }

        // The timer is stopped before the state is removed, so a pending tick cannot fire for a
        // session that is already gone. OnResizeDebounced also returns early if the entry is
        // missing.
        if (_resizeStates.TryGetValue(sessionId, out var rs))
        {
            try
            {
                rs.Timer?.Stop();
            }
            catch
            {
                // ignore timer teardown issues during detach
            }

            _resizeStates.Remove(sessionId);
        }

        // The arbiter entry is dropped before the mux removes the session, so a late altBuffer
        // report starts from fresh state.
        _altBuffer.Forget(sessionId);
        _mux.RemoveSession(sessionId);
    }

    public void Focus()
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, this);

        // Remember the request so the "ready" handler can issue it again once
        // the page is up.
        _focusPending = true;
        // If the page has not loaded yet this focus may not reach xterm. The flag stays set, so
        // every later "ready" repeats the focus.
        _webView.Focus(FocusState.Programmatic);
    }

    public void SetSubmitMode(bool inverted)
    {
        if (_disposed == 1)
        {
            return;
        }

        // Remember the value too, so any later reload re-applies the Settings
        // choice over xterm's auto-negotiated default.
        _pendingInitialSubmitInverted = inverted;
        // This is also called from the "ready" handler with the remembered value. That is how a
        // reload picks up the latest Settings choice.
        _mux.PostSetSubmitMode(inverted);
    }

    public void SetAppearance(Guid sessionId, string? foreground, string? background,
        string fontFamily, int fontSize, double lineHeight)
    {
        if (_disposed == 1)
        {
            return;
        }

        _mux.PostSetAppearance(sessionId, foreground, background, fontFamily, fontSize, lineHeight);
    }

    // ---------- lifecycle ---------------------------------------------------

    public void Dispose()
    {
        // Exchange makes Dispose run only once, even if it is called from two threads. Every other
        // member checks the flag with a plain read.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Unhooking Loaded stops a later load from initialising a WebView whose mux has already
        // been disposed.
        Loaded -= OnLoaded;

        // Drain any pending resize-debounce timers before the mux + WebView go away.
        foreach (var rs in _resizeStates.Values)
        {
            try
            {
                rs.Timer?.Stop();
            }
            catch
            {
                // ignore timer teardown issues during dispose
            }
        }
        _resizeStates.Clear();
        _altBuffer.Clear();

        // The mux is disposed last, after the timers are stopped, so a debounce tick cannot reach
        // it after disposal.
        _mux.Dispose();
    }

    // ---------- WebView2 initialisation ------------------------------------

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Every access to CoreWebView2 below depends on this await having finished. Before it
            // completes, CoreWebView2 is not available.
            await _webView.EnsureCoreWebView2Async();

            var settings = _webView.CoreWebView2.Settings;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsPinchZoomEnabled = false;
            // Browser accelerator keys are off, so shortcuts such as reload or find go to xterm as
            // terminal input instead.
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreDefaultContextMenusEnabled = true; // Edit menu (Copy / Paste / Select all) is useful in the terminal
            settings.AreDevToolsEnabled = false;

            // The handlers are attached before Navigate, so the first navigation and the page's
            // first messages are already filtered and handled.
            _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            _webView.CoreWebView2.ContextMenuRequested += OnContextMenuRequested;

            // Grant clipboard-read to the terminal webview so xterm's
            // navigator.clipboard.read() doesn't stall on a permission prompt.
            // Narrowed to the GardaBex host; other origins keep the default.
            _webView.CoreWebView2.PermissionRequested += OnPermissionRequested;

            // Host the bundled HTML assets at https://gardabex.local/<path>
            var assetsPath = Path.Combine(AppContext.BaseDirectory, "Terminal", "Assets");
            // Allow lets the mapped folder be reached from any origin, not only from
            // gardabex.local.
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "gardabex.local",
                assetsPath,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

            _webView.CoreWebView2.Navigate("https://gardabex.local/terminal.html");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "WebView2 initialisation failed; terminal will not render");
        }
    }

    private static void OnPermissionRequested(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs args)
    {
        // Only ClipboardRead from the gardabex.local host is granted. Any other request is left
        // unhandled and gets WebView2's default behaviour.
        if (args.PermissionKind ==
                Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.ClipboardRead &&
            Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) &&
            string.Equals(uri.Host, "gardabex.local", StringComparison.OrdinalIgnoreCase))
        {
            args.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow;
            args.Handled = true;
        }
    }

    private void OnContextMenuRequested(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2ContextMenuRequestedEventArgs args)
    {
        // Suppress the WebView2 default context menu while the focused session is in
        // its alt buffer — a browser menu there is noise over a TUI that owns its own UI.
        if (_mux.VisibleSessionId is { } focused && _altBuffer.IsInAltBuffer(focused))
        {
            args.Handled = true;
            return;
        }

        // Setting Handled suppresses the menu. If Handled stays unset, WebView2 shows the pruned
        // list.
        var items = args.MenuItems;

        // Allowlist: keep only Copy/Paste/SelectAll (and separators), drop the rest of the
        // default WebView2 menu.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Kind != Microsoft.Web.WebView2.Core.CoreWebView2ContextMenuItemKind.Separator &&
                !AllowedContextMenuItems.Contains(items[i].Name))
            {
                items.RemoveAt(i);
            }
        }

        // Strip orphan leading / trailing separators the prune may have left.
        while (items.Count > 0 && items[0].Kind == Microsoft.Web.WebView2.Core.CoreWebView2ContextMenuItemKind.Separator)
        {
            items.RemoveAt(0);
        }

        while (items.Count > 0 && items[^1].Kind == Microsoft.Web.WebView2.Core.CoreWebView2ContextMenuItemKind.Separator)
        {
            items.RemoveAt(items.Count - 1);
        }

        // When nothing is left to show, the menu is suppressed instead of opening empty.
        if (items.Count == 0)
        {
            args.Handled = true;
        }
    }

    private void OnNavigationStarting(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs args)
    {
        // Only URLs under the mapped local host may load. An absolute http URL or any other host
        // is cancelled, which keeps the page on the bundled assets.
        if (!args.Uri.StartsWith(
                "https://gardabex.local/", StringComparison.OrdinalIgnoreCase))
        {
            args.Cancel = true;
            _logger.Debug("Blocked navigation to {Uri}", args.Uri);
        }
    }

    // ---------- outbound messages (host → webview) --------------------------

    private void PostToWebView(string json) =>
        _webView.CoreWebView2.PostWebMessageAsString(json);

    // ---------- inbound messages (webview → host) ---------------------------

    private void OnWebMessageReceived(
        Microsoft.Web.WebView2.Core.CoreWebView2 sender,
        Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
    {
        string raw;
        try
        {
            // If the page posts a non-string message (JSON via postMessage of an object), this
            // throws. The message is then dropped.
            raw = args.TryGetWebMessageAsString();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "WebMessageReceived: could not read message as string");
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            if (!root.TryGetProperty("type", out var typeElem))
            {
                _logger.Debug("WebMessage missing 'type' field: {Raw}", raw);
                return;
            }

            switch (typeElem.GetString())
            {
                case "ready":
                    // On every "ready", including a reload, the mux is re-primed first. The
                    // remembered submit mode and any pending focus are then applied again.
                    _mux.OnReady();
                    SetSubmitMode(_pendingInitialSubmitInverted);
                    if (_focusPending && _disposed == 0)
                    {
                        _webView.Focus(FocusState.Programmatic);
                    }
                    break;
                case "input":
                    HandleInput(root);
                    break;
                case "resize":
                    HandleResize(root);
                    break;
                case "context":
                    HandleContext(root);
                    break;
                case "collapseOnSubmit":
                    TerminalInboundRouter.RouteCollapseOnSubmit(root, CollapseOnSubmit, _logger);
                    break;
                case "minimize":
                    try
                    {
                        Minimize?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "Minimize callback threw");
                    }
                    break;
                case "recallSlot":
                    HandleRecallSlot(root);
                    break;
                case "interrupt":
                    HandleInterrupt(root);
                    break;
                case "paste-request":
                    HandlePasteRequest(root);
                    break;
                case "clipboard-write":
                    HandleClipboardWrite(root);
                    break;
                case "altBuffer":
                    HandleAltBuffer(root);
                    break;
                default:
                    _logger.Debug("Unknown WebMessage type: {Type}", typeElem.GetString());
                    break;
            }
        }
        catch (JsonException)
        {
            // JsonException covers text that is not valid JSON. A handler's missing or
            // wrong-typed field is caught by the clause below.
            _logger.Debug("Malformed WebMessage (not valid JSON): {Raw}", raw);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException)
        {
            _logger.Debug(ex, "WebMessage with missing or wrong-typed field: {Raw}", raw);
        }
    }

    private void HandleInput(JsonElement root)
    {
        if (!TryReadSessionId(root, out var sessionId))
        {
            return;
        }

        if (!root.TryGetProperty("data", out var dataElem))
        {
            return;
        }

        // The pty is looked up fresh for each message. Input for a session the mux no longer holds
        // is silently dropped.
        var pty = _mux.TryGetPty(sessionId);
        if (pty is null || _disposed == 1)
        {
            return;
        }

        // A null or non-string-null "data" becomes empty and writes zero bytes. A non-string value
        // throws InvalidOperationException.
        var bytes = Encoding.UTF8.GetBytes(dataElem.GetString() ?? string.Empty);
        // The write is fire-and-forget. WriteInputAsync catches its own errors, so nothing here
        // observes the task.
        _ = WriteInputAsync(bytes, pty);
    }

    private void HandleResize(JsonElement root)
    {
        if (!TryReadSessionId(root, out var sessionId))
        {
            return;
        }

        if (!root.TryGetProperty("cols", out var colsElem) ||
            !root.TryGetProperty("rows", out var rowsElem))
        {
            return;
        }

        if (_mux.TryGetPty(sessionId) is null)
        {
            return;
        }

        // Each session gets its own state and timer. A burst of resizes overwrites the pending
        // size, so only the last one is applied.
        if (!_resizeStates.TryGetValue(sessionId, out var rs))
        {
            rs = new ResizeDebounceState();
            _resizeStates[sessionId] = rs;
        }

        // GetInt32 throws for non-integer values. Range checks happen later, in OnResizeDebounced.
        rs.PendingCols = colsElem.GetInt32();
        rs.PendingRows = rowsElem.GetInt32();
        StartResizeDebounce(sessionId, rs);
    }

    /// <summary>
    /// Forwards a "recallSlot" message to <see cref="RecallSlot"/>. Bad message
    /// shapes (non-numeric slot, slot out of 1..9 range) are ignored without
    /// throwing — the webview is arbitrary input on this boundary.
    /// </summary>
    private void HandleRecallSlot(JsonElement root)
    {
        if (RecallSlot is null)
        {
            return;
        }

        if (!root.TryGetProperty("slot", out var slotElem))
        {
            return;
        }

        if (slotElem.ValueKind != JsonValueKind.Number)
        {
            return;
        }

        if (!slotElem.TryGetInt32(out var slot))
        {
            return;
        }

        // Slots run from 1 to 9, matching the bound stated in the summary.
        if (slot is < 1 or > 9)
        {
            return;
        }

        try
        {
            RecallSlot(slot);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "RecallSlot callback threw for slot {Slot}", slot);
        }
    }

    /// <summary>
    /// Forwards an "interrupt" message for its session to <see cref="Interrupt"/>.
    /// </summary>
    private void HandleInterrupt(JsonElement root)
    {
        if (Interrupt is null)
        {
            return;
        }

        if (!TryReadSessionId(root, out var sessionId))
        {
            return;
        }

        try
        {
            Interrupt(sessionId);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Interrupt callback threw for session {SessionId}", sessionId);
        }
    }

    // ---------- clipboard reciprocal (webview ↔ host) -----------------------
    // "paste-request": the webview asks the host to resolve file references on
    // the clipboard; the answer goes back as "paste-response".
    // "clipboard-write": the webview hands text to the host, which writes the
    // system clipboard.

    private void HandlePasteRequest(JsonElement root)
    {
        if (!TryReadSessionId(root, out var sessionId))
        {
            return;
        }

        // Fire-and-forget, because ResolveAndPostPasteAsync catches its own errors.
        _ = ResolveAndPostPasteAsync(sessionId);
    }

    /// <summary>
    /// Resolves the clipboard's file references once per paste request and
    /// posts the joined text as a "paste-response". Nothing is posted when
    /// no file path is on the clipboard.
    /// </summary>
    private async Task ResolveAndPostPasteAsync(Guid sessionId)
    {
        if (_disposed == 1)
        {
            return;
        }

        string? text;
        try
        {
            // The await can resume on another thread, so the post is marshalled through the
            // DispatcherQueue and disposal is checked again there.
            text = await TerminalFileInput.TryResolveClipboardFilesAsync();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "paste-request: clipboard resolution threw for session {SessionId}", sessionId);
            return;
        }

        if (string.IsNullOrEmpty(text))
        {
            _logger.Debug("paste-request: no file paths on clipboard for session {SessionId}", sessionId);
            return;
        }

        PostPasteResponse(sessionId, text);
    }

    /// <summary>
    /// Posts "paste-response" to the webview on the DispatcherQueue.
    /// Empty text posts nothing — no empty paste.
    /// </summary>
    private void PostPasteResponse(Guid sessionId, string text)
    {
        if (_disposed == 1 || string.IsNullOrEmpty(text))
        {
            return;
        }

        var json = JsonSerializer.Serialize(new
        {
            type = "paste-response",
            sessionId = sessionId.ToString(),
            text,
        });

        // The lambda checks disposal again, because the view may have been disposed between
        // enqueueing and running.
        _webView.DispatcherQueue.TryEnqueue(() =>
        {
            if (_disposed == 1)
            {
                return;
            }

            try
            {
                _webView.CoreWebView2.PostWebMessageAsString(json);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "PostPasteResponse: post failed for session {SessionId}", sessionId);
            }
        });
    }

    private void HandleClipboardWrite(JsonElement root) =>
        TerminalInboundRouter.RouteClipboardWrite(root, WriteSystemClipboard, _logger);

    /// <summary>
    /// Writes <paramref name="text"/> to the system clipboard on the
    /// DispatcherQueue; the DataPackage itself is built on the marshalled thread.
    /// </summary>
    private void WriteSystemClipboard(string text)
    {
        if (_disposed == 1)
        {
            return;
        }

        _webView.DispatcherQueue.TryEnqueue(() =>
        {
            if (_disposed == 1)
            {
                return;
            }

            try
            {
                var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
                pkg.SetText(text);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "clipboard-write: system clipboard write failed");
            }
        });
    }

    // ---------- alt-buffer auto-restart (/tui keyboard recovery) ------------

    /// <summary>
    /// terminal.js reports alt-buffer transitions per session. The arbiter
    /// decides when a report for the visible session should fire
    /// <see cref="RestartSession"/> to recover keyboard input after a /tui switch.
    /// </summary>
    private void HandleAltBuffer(JsonElement root)
    {
        if (!TryReadSessionId(root, out var sessionId))
        {
            return;
        }

        // A missing or non-boolean "active" counts as false, meaning the session has left the alt
        // buffer.
        var active = root.TryGetProperty("active", out var activeElem) &&
                     activeElem.ValueKind == JsonValueKind.True;

        // Visibility is passed in because the arbiter only ever restarts the session the mux is
        // currently showing.
        if (_altBuffer.ShouldRestartOnReport(
                sessionId, active, _mux.VisibleSessionId == sessionId, DateTime.UtcNow) &&
            RestartSession is not null)
        {
            _logger.Information(
                "Auto-restarting session {SessionId} to recover keyboard input after a /tui switch.",
                sessionId);
            try
            {
                RestartSession(sessionId);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "RestartSession callback threw for {SessionId}", sessionId);
            }
        }
    }

    private void HandleContext(JsonElement root)
    {
        if (_contextRouter is null)
        {
            return;
        }

        if (!TryReadSessionId(root, out var sessionId))
        {
            return;
        }

        // GetProperty throws KeyNotFoundException when a field is missing; OnWebMessageReceived
        // logs it and drops the message.
        var pct = root.GetProperty("percent").GetDouble();
        var used = root.GetProperty("used").GetInt64();
        var total = root.GetProperty("total").GetInt64();

        _contextRouter.OnContextMessage(sessionId, pct, used, total);
    }

    /// <summary>
    /// Reads the mandatory <c>sessionId</c> GUID-string field. Returns <see langword="false"/>
    /// when missing/malformed — webview messages without it are dropped.
    /// </summary>
    private static bool TryReadSessionId(JsonElement root, out Guid sessionId)
    {
        sessionId = Guid.Empty;
        if (!root.TryGetProperty("sessionId", out var idElem))
        {
            return false;
        }

        var raw = idElem.GetString();
        // An empty string is rejected before parsing, and any GUID format that TryParse accepts is
        // allowed. A non-string value throws from GetString.
        return !string.IsNullOrEmpty(raw) && Guid.TryParse(raw, out sessionId);
    }

    // ---------- ConPTY I/O helpers ------------------------------------------

    private async Task WriteInputAsync(byte[] bytes, IPtySession session)
    {
        try
        {
            await session.WriteAsync(bytes);
        }
        catch (PtySessionClosedException)
        {
            _logger.Warning("Input dropped: session {Pid} is already closed", session.ProcessId);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Input write failed");
        }
    }

    // ---------- resize debounce (WebView2-side) ----------------------------

    private void StartResizeDebounce(Guid sessionId, ResizeDebounceState rs)
    {
        // Per-session timer whose tick captures the session id, so each
        // session has its own debounce window without shared state.
        if (rs.Timer is null)
        {
            // Fifty milliseconds of quiet is needed before a resize reaches the pty. For example,
            // resizes at 0, 30 and 60 ms produce a single resize at about 110 ms.
            rs.Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ResizeDebounceMs) };
            rs.Timer.Tick += (_, _) => OnResizeDebounced(sessionId);
        }

        // Stop then Start restarts the interval, so every new report pushes the deadline back.
        rs.Timer.Stop();
        rs.Timer.Start();
    }

    private void OnResizeDebounced(Guid sessionId)
    {
        if (!_resizeStates.TryGetValue(sessionId, out var rs))
        {
            return;
        }

        // The timer is stopped so it fires once per burst instead of repeating every 50 ms.
        rs.Timer?.Stop();
        var pty = _mux.TryGetPty(sessionId);
        var cols = rs.PendingCols;
        var rows = rs.PendingRows;
        // Sizes below 1 are never sent to ConPTY.
        if (pty is null || _disposed == 1 || cols < 1 || rows < 1)
        {
            return;
        }

        // Values above 32767 wrap when cast to short, because the code has no upper bound check.
        _ = ResizeSessionAsync((short)cols, (short)rows, pty);
    }

    private const int ResizeDebounceMs = 50;

    private async Task ResizeSessionAsync(short cols, short rows, IPtySession session)
    {
        try
        {
            await session.ResizeAsync(cols, rows);
            // Resized is raised only after the pty accepts the new size. It can run on whatever
            // thread the await resumes on.
            Resized?.Invoke(this, new TerminalResizedEventArgs(cols, rows));
        }
        catch (PtySessionClosedException)
        {
            _logger.Debug("Resize ignored: session already closed");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Resize failed");
        }
    }

}
