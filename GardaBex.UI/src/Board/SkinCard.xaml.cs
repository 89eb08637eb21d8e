using GardaBex.Core.Theming;
using GardaBex.Skins;
using GardaBex.UI.Converters;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace GardaBex.UI.Board;

// SkinCard — renders the active session within a v1 skin.
//
// The skin owns the visual surface inside a WebView2 hosted under a
// virtual host mapped to the skin folder. The host pushes the SDK contract
// JSON envelope at mount and on each diff-at-source emission; the skin
// applies its own CSS. The WebView2 has chrome disabled at initialisation
// (DefaultBackgroundColor=Transparent, no context menu, no DevTools) so
// only skin pixels reach the desktop.
//
// Responsibilities kept here (intentionally out of CSS):
//   * Right-tapped context menu for per-card actions — raised from the
//     drag overlay above the WebView2 instead of Chromium's default menu.
//   * Hover ring overlay — defined in SkinCard.xaml as a host-side
//     Border so it survives skin replacement.
//   * Notify-on-finish bell adorner — host-side overlay; the skin can
//     ignore the per-session bell flag entirely.
public sealed partial class SkinCard : UserControl
{
    /// <summary>
    /// One frame at 60 Hz. It sets the fixed pace of contract update posts.
    /// </summary>
    private const double UpdateBatchIntervalMs = 16.0;
    /// <summary>
    /// Window passed to TweakCoalescer. The flush timer below uses the same window.
    /// </summary>
    private const int TweakCoalesceWindowMs = 16;

    // Installed before any skin code runs; forwards unhandled errors and
    // rejections to the host as a `__gardabexFailure` envelope.
    private const string FailureBootstrapScript = @"
(function () {
  function send(envelope) {
    try {
      if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
        window.chrome.webview.postMessage(JSON.stringify(envelope));
      }
    } catch (e) { /* swallow — host will see the underlying failure another way */ }
  }
  window.addEventListener('error', function (e) {
    var msg = (e && e.message) ? String(e.message) : String(e);
    send({ __gardabexFailure: true, kind: 'error', message: msg });
  });
  window.addEventListener('unhandledrejection', function (e) {
    var reason = e && e.reason;
    var msg = reason && (reason.message || String(reason)) || 'unhandled rejection';
    send({ __gardabexFailure: true, kind: 'unhandledrejection', message: String(msg) });
  });
})();
";

    // Active skin for this card instance.
    private readonly LoadedSkin _activeSkin;
    private readonly ILogger _logger;

    // Bound ViewModel, captured at Loaded so we can unhook on Unloaded.
    private SessionCardViewModel? _vm;
    /// <summary>
    /// Held from Loaded to Unloaded so the tweak subscription can be removed on the same instance
    /// it was added to.
    /// </summary>
    private BoardViewModel? _boardVmForTweaks;
    // Captured at Loaded so OnUnloaded can unhook the host-theme
    // re-broadcast without poking the WebView. Stored as the interface
    // type so the unsubscribe path matches the subscription.
    private IThemeService? _themeServiceForRebroadcast;

    // v2 detection. v1 manifests run the v1 host
    // contract; v2 manifests additionally get their `states` map in the
    // init message and the SDK runtime injected before skin scripts run.
    private readonly bool _isV2;

    // Skins without an `index.html` (CSS-only) get the host
    // default page so the WebView has something safe to navigate to. The
    // page is generated in C# and served for the skin's index.html URL.
    private readonly bool _generateDefaultPage;
    /// <summary>
    /// Built lazily on first init and kept for this card's lifetime.
    /// </summary>
    private string? _generatedPageHtml;

    // Whether the WebView has finished navigating. Nothing is posted
    // until `_webViewReady` flips to true in `NavigationCompleted`.
    private bool _webViewReady;

    // Set once the failure panel is shown; cleared by Reload.
    private bool _hasFailed;

    // Set when Unloaded closes the WebView2. A closed WebView2 can't be initialised again, so
    // the next Loaded puts a fresh one in its place.
    private bool _webViewClosed;

    // Most recent contract envelope. _latestContract is rebuilt on every
    // observed VM change; _updateDebounceTimer coalesces bursts and posts
    // once per UpdateBatchIntervalMs.
    private SessionContractV1? _latestContract;

    // The Unix-ms timestamp of the most recent status-change observation.
    // Captured on Loaded and on every Status change so
    // skins see a stable timestamp across the debounced batch containing
    // multiple mutations — the timestamp tracks the latest status, not
    // the wall-clock of the most recent tween.
    private long _statusChangedAtUnixMs;

    // 16 ms = one frame at 60 Hz. Multiple property changes inside this
    // window coalesce into a single update message.
    private DispatcherTimer? _updateDebounceTimer;

    // Coalescer that drops redundant tweak edits inside the same
    // 16 ms frame before the WebView2 PostWebMessageAsJson call. The
    // host always posts the latest value, so dropping intermediate
    // frames is safe.
    private readonly TweakCoalescer _tweakCoalescer = new(TweakCoalesceWindowMs);
    private DispatcherTimer? _tweakFlushTimer;

    // Absolute path to the SDK runtime file shipped with the host
    // executable. Read once on first use and cached.
    private static readonly string SdkRuntimePath = Path.Combine(
        AppContext.BaseDirectory, "SkinRuntime", "gardabex-sdk.js");
    /// <summary>
    /// Guards the two static fields below, which every card instance shares.
    /// </summary>
    private static readonly object SdkRuntimeLock = new();
    private static string? _cachedSdkRuntime;
    private static bool _sdkRuntimeLoadAttempted;

    public SkinCard(LoadedSkin activeSkin, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(activeSkin);
        ArgumentNullException.ThrowIfNull(logger);
        _activeSkin = activeSkin;
        _logger = logger;
        _isV2 = SkinHostDecisions.IsV2(activeSkin.Manifest);
        // Only synthesise a default page when the skin
        // uses the generated default layout.
        _generateDefaultPage = SkinHostDecisions.UsesGeneratedDefaultLayout(
            activeSkin.Manifest,
            activeSkin.FolderPath);
        InitializeComponent();

        // Set the host card's fixed size from the manifest.
        CardOuter.Width = _activeSkin.Manifest.Size.Width;
        CardOuter.Height = _activeSkin.Manifest.Size.Height;

        // Don't initialize WebView in constructor - wait for VM to be bound
        // DataContext may not be set during construction (collection handler runs before assignment)
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        PointerEntered += OnPointerEntered;
        PointerExited += OnPointerExited;
    }

    // Exposes the resolved skin this card renders with.
    public LoadedSkin ActiveSkin => _activeSkin;

    // Exposes the currently-bound ViewModel. Null before Loaded fires.
    public SessionCardViewModel? ViewModel => _vm;

    // -------------------------------------------------------------------
    // Lifecycle
    // -------------------------------------------------------------------

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // If DataContext is not a SessionCardViewModel, the card stays inert: no subscriptions and
        // no WebView2 initialisation.
        _vm = DataContext as SessionCardViewModel;
        if (_vm == null) return;

        // The timestamp is seeded here so the first contract has a value before any Status change.
        _statusChangedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Transitions are off for the initial states, so a freshly loaded card shows its state
        // immediately instead of animating into it.
        GoToCurrentState(useTransitions: false);
        GoToCurrentHoverState(useTransitions: false);
        UpdateBellVisibility();
        UpdateRemovingOverlay();
        UpdateSwitchingOverlay();
        UpdateAccentOverline();

        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.PulseFinishRequested += OnPulseFinishRequested;

        // Tweak editor — subscribe to per-skin edit
        // broadcasts on the app-scoped BoardViewModel.
        _boardVmForTweaks = GetBoardViewModel();
        if (_boardVmForTweaks is not null)
        {
            _boardVmForTweaks.TweakEditsBroadcast += OnTweakEditsBroadcast;
            // Re-broadcast the host's current theme on every
            // flip so the skin sees the up-to-date theme. Captured in
            // OnLoaded so OnUnloaded can unhook without poking the WebView.
            var themeService = _boardVmForTweaks.ThemeService;
            if (themeService is not null)
            {
                _themeServiceForRebroadcast = themeService;
                themeService.ThemeChanged += OnHostThemeChanged;
            }
        }

        // Initial contract — built once, posted after navigation completes.
        _latestContract = BuildContract();

        if (_webViewClosed)
        {
            var index = CardBody.Children.IndexOf(SkinWebView);
            SkinWebView = new WebView2 { Visibility = SkinWebView.Visibility };
            CardBody.Children[index] = SkinWebView;
            _webViewClosed = false;
        }

        // Initialize WebView - VM is now guaranteed to be bound
        _ = InitializeWebViewAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.PulseFinishRequested -= OnPulseFinishRequested;
            _vm = null;
        }

        if (_boardVmForTweaks is not null)
        {
            _boardVmForTweaks.TweakEditsBroadcast -= OnTweakEditsBroadcast;
            _boardVmForTweaks = null;
        }

        if (_themeServiceForRebroadcast is not null)
        {
            _themeServiceForRebroadcast.ThemeChanged -= OnHostThemeChanged;
            _themeServiceForRebroadcast = null;
        }

        // Both timers are stopped and dropped, so no tick can post to a WebView that is being
        // closed.
        try { _updateDebounceTimer?.Stop(); } catch { }
        _updateDebounceTimer = null;

        try { _tweakFlushTimer?.Stop(); } catch { }
        _tweakFlushTimer = null;

        // Nothing is posted until the WebView2 that the next Loaded brings has navigated.
        _webViewReady = false;
        _webViewClosed = true;
        // Close is in a try because it may run when the WebView2 never finished initialising.
        try { SkinWebView.Close(); }
        catch (Exception ex) { _logger.Debug(ex, "SkinCard {SessionId}: WebView2 close failed", _vm?.SessionId); }
    }

    // -------------------------------------------------------------------
    // WebView2 init
    // -------------------------------------------------------------------

    private async Task InitializeWebViewAsync()
    {
        try
        {
            // Rendering trust boundary: lock down host chrome
            // explicitly so a future WebView2 update that changes the
            // defaults cannot silently expose it to skins.
            SkinWebView.DefaultBackgroundColor = Microsoft.UI.Colors.Transparent;

            await SkinWebView.EnsureCoreWebView2Async();

            var core = SkinWebView.CoreWebView2;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;

            // Failure-recovery bootstrap.
            // Install `window.addEventListener('error' | 'unhandledrejection')`
            // BEFORE any skin code runs, and forward unhandled errors to
            // the host via a structured postMessage envelope.
            _ = await core.AddScriptToExecuteOnDocumentCreatedAsync(FailureBootstrapScript);

            // v2 skins need the SDK runtime BEFORE their
            // own scripts run. Inject it via the same OnDocumentCreated
            // pipeline the failure bootstrap uses.
            if (_isV2)
            {
                var sdkRuntime = TryLoadSdkRuntime();
                if (sdkRuntime is not null)
                {
                    _ = await core.AddScriptToExecuteOnDocumentCreatedAsync(sdkRuntime);
                }
                else
                {
                    _logger.Error(
                        "SkinCard: SDK runtime asset missing; v2 skin {SkinId} will not animate",
                        _activeSkin.Manifest.Id);
                }
            }

            // The host name embeds the skin id, so each skin gets its own origin and folder
            // mapping.
            var hostName = $"gardabex-skin.{_activeSkin.Manifest.Id}.local";
            core.SetVirtualHostNameToFolderMapping(
                hostName,
                _activeSkin.FolderPath,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

            // Skins with no index.html ship no markup.
            // Serve a generated default page for the index.html URL via
            // WebResourceRequested. The HTML is built once and cached on
            // this instance.
            //
            // We hook this BEFORE navigating, so the index.html request
            // resolves to the generated page rather than the (empty)
            // virtual host folder.
            if (_generateDefaultPage)
            {
                if (_generatedPageHtml is null)
                {
                    _generatedPageHtml = DefaultSkinPage.Build(_activeSkin.Manifest);
                }
                // AddWebResourceRequestedFilter takes a URL pattern
                // (wildcard-aware), NOT the hostname alone — without the
                // scheme + host portion the filter never matches the
                // navigation, the handler never fires, and the WebView
                // stays blank. Pattern: https://<hostName>/index.html.
                var indexPattern = "https://" + hostName + "/index.html";
                core.AddWebResourceRequestedFilter(
                    indexPattern,
                    Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.Document);
                core.WebResourceRequested += OnWebResourceRequested;
            }

            core.NavigationCompleted += OnNavigationCompleted;
            core.WebMessageReceived += OnWebMessageReceived;
            // A rendering-process
            // failure shows the failure panel for this card only.
            core.ProcessFailed += OnCoreProcessFailed;

            // Resolve index.html through the virtual host mapping.
            core.Navigate($"https://{hostName}/index.html");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SkinCard: WebView2 initialisation failed for skin {SkinId}", _activeSkin.Manifest.Id);
            ShowFailurePanel("init", $"WebView2 initialisation failed: {ex.Message}");
        }
    }

    // Reads the SDK runtime from disk on first use, caches it for the
    // process lifetime. `_sdkRuntimeLoadAttempted` ensures a missing file
    // is logged once and not retried per skin.
    private string? TryLoadSdkRuntime()
    {
        // The cache is static and shared by every card, so the lock makes one card read the file.
        // The attempted flag stops a missing file from being re-read and re-logged per card; a
        // failed read stays null for the process lifetime.
        lock (SdkRuntimeLock)
        {
            if (_sdkRuntimeLoadAttempted) return _cachedSdkRuntime;
            _sdkRuntimeLoadAttempted = true;
            try
            {
                _cachedSdkRuntime = File.ReadAllText(SdkRuntimePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SkinCard: failed to read SDK runtime from {Path}", SdkRuntimePath);
                _cachedSdkRuntime = null;
            }
            return _cachedSdkRuntime;
        }
    }

    // Serve the host's synthesised HTML for the URL we
    // navigated the WebView to. Only installed for generated-layout skins.
    private void OnWebResourceRequested(
        CoreWebView2 sender,
        CoreWebView2WebResourceRequestedEventArgs args)
    {
        // This guard returns before setting args.Response, leaving the request to the default
        // pipeline.
        if (_generatedPageHtml is null) return;
        try
        {
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(_generatedPageHtml))
                .AsRandomAccessStream();
            // The headers argument is a raw header block, one "Name: value" per line.
            args.Response = sender.Environment.CreateWebResourceResponse(
                stream,
                200,
                "OK",
                "Content-Type: text/html; charset=utf-8");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SkinCard: failed to serve generated page for {SkinId}", _activeSkin.Manifest.Id);
        }
    }

    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (!args.IsSuccess)
        {
            _logger.Warning("SkinCard {SessionId}: skin index.html failed to load ({Status}) — skin will not render", _vm?.SessionId, args.WebErrorStatus);
            ShowFailurePanel("navigation", $"Navigation failed: {args.WebErrorStatus}");
            return;
        }

        _webViewReady = true;
        PostInitMessage();
    }

    // Catch-all for WebView2 process failures that don't surface through
    // any per-message handler: any ProcessFailed event on the view is a
    // "skin render crashed" condition for that card only.
    private void OnCoreProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs args)
    {
        _logger.Warning("SkinCard {SessionId}: WebView2 process failed (kind={Kind}, reason={Reason})",
            _vm?.SessionId, args.ProcessFailedKind, args.Reason);
        ShowFailurePanel("process", $"WebView2 process failed: {args.ProcessFailedKind} ({args.Reason})");
    }

    // Failure isolation — receive the failure-recovery
    // postMessage envelope the bootstrap script sends. This is the ONLY
    // message a skin may post back:
    //
    //   { "__gardabexFailure": true, "kind": "...", "message": "..." }
    //
    // Anything else is logged at Information and dropped.
    private void OnWebMessageReceived(
        CoreWebView2 sender,
        CoreWebView2WebMessageReceivedEventArgs args)
    {
        string? raw = null;
        // TryGetWebMessageAsString throws when the skin posted a non-string value. That is
        // swallowed, so raw stays null and the message is logged as unreadable.
        try { raw = args.TryGetWebMessageAsString(); } catch { }

        // The ordinal Contains is a cheap filter before parsing. A string that mentions the marker
        // but isn't a valid envelope still falls through to the log below.
        if (!string.IsNullOrEmpty(raw)
            && raw.Contains("__gardabexFailure", StringComparison.Ordinal))
        {
            if (TryParseFailureEnvelope(raw, out var kind, out var message))
            {
                ShowFailurePanel(kind, message);
                return;
            }
        }

        _logger.Information("SkinCard {SessionId}: skin attempted a v1-disallowed reverse message: {Raw}",
            _vm?.SessionId, raw ?? "(unreadable)");
    }

    private static bool TryParseFailureEnvelope(string raw, out string kind, out string message)
    {
        // These defaults apply when kind or message is missing or not a JSON string. For example,
        // {"__gardabexFailure":true} yields kind "error" with an empty message.
        kind = "error";
        message = string.Empty;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;

            // The flag must be the JSON literal true. A string "true" or the number 1 does not
            // count as a failure envelope.
            if (!root.TryGetProperty("__gardabexFailure", out var failureFlag) ||
                failureFlag.ValueKind != JsonValueKind.True)
            {
                return false;
            }

            if (root.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String)
            {
                kind = kindEl.GetString() ?? "error";
            }
            if (root.TryGetProperty("message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String)
            {
                message = messageEl.GetString() ?? string.Empty;
            }
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // -------------------------------------------------------------------
    // Hover ring + state machine (host-side, so they survive skin replacement)
    // -------------------------------------------------------------------

    private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (_vm is null) return;
        var boardVm = GetBoardViewModel();
        if (boardVm is null) return;
        boardVm.HoveredSession = _vm;
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (_vm is null) return;
        var boardVm = GetBoardViewModel();
        if (boardVm is null) return;
        // Only clear the hover if it still points at this card. Pointer-enter on a neighbouring
        // card may already have set it, and clearing it then would drop that card's hover.
        if (boardVm.HoveredSession == _vm)
        {
            boardVm.HoveredSession = null;
        }
    }

    // -------------------------------------------------------------------
    // VM observer — single place to know when contract input has changed.
    // -------------------------------------------------------------------

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // VisualState transitions run on the host:
        // skins style state, the host transitions the visual state manager.
        // Hover, removing and rebind changes are host-only and don't
        // reach the skin contract.
        if (e.PropertyName == nameof(SessionCardViewModel.Status))
        {
            // The timestamp moves only on Status changes. A SubagentsWorking flip or other updates
            // inside the same batch keep the earlier value.
            _statusChangedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            GoToCurrentState(useTransitions: true);
        }
        else if (e.PropertyName == nameof(SessionCardViewModel.SubagentsWorking))
        {
            GoToCurrentState(useTransitions: true);
        }
        else if (e.PropertyName == nameof(SessionCardViewModel.IsHovered))
        {
            GoToCurrentHoverState(useTransitions: true);
            // Hover, removing and rebind changes return before scheduling, so they never cause a
            // post to the skin.
            return;
        }
        else if (e.PropertyName == nameof(SessionCardViewModel.IsRemoving))
        {
            UpdateRemovingOverlay();
            return;
        }
        else if (e.PropertyName == nameof(SessionCardViewModel.RebindInFlight))
        {
            UpdateSwitchingOverlay();
            return;
        }
        else if (e.PropertyName == nameof(SessionCardViewModel.NotifyOnFinish)
            || e.PropertyName == nameof(SessionCardViewModel.BellVisibility))
        {
            // Bell and accent changes still fall through to ScheduleContractUpdate below.
            UpdateBellVisibility();
        }
        else if (e.PropertyName == nameof(SessionCardViewModel.AccentColor))
        {
            UpdateAccentOverline();
        }

        ScheduleContractUpdate();
    }

    private void OnPulseFinishRequested(object? sender, EventArgs e)
    {
        void Run()
        {
            FinishPulseStoryboard.Begin();
            PostPulseFinishMessage();
        }

        // PulseFinishRequested may be raised off the UI thread. The storyboard and the WebView2
        // post both need the UI thread, so the work is queued there when needed.
        if (DispatcherQueue.HasThreadAccess)
        {
            Run();
            return;
        }

        _ = DispatcherQueue.TryEnqueue(Run);
    }

    private void GoToCurrentState(bool useTransitions)
    {
        if (_vm is null) return;
        // The Status enum name must match a VisualState name in StatusStates. For any other name,
        // GoToState does not change state.
        VisualStateManager.GoToState(this, _vm.Status.ToString(), useTransitions);
        VisualStateManager.GoToState(this, _vm.SubagentsWorking ? "SubagentsActive" : "SubagentsInactive", useTransitions);
    }

    private void GoToCurrentHoverState(bool useTransitions)
    {
        if (_vm is null) return;
        VisualStateManager.GoToState(this, _vm.IsHovered ? "Hovered" : "Unhovered", useTransitions);
    }

    private void UpdateBellVisibility()
    {
        if (_vm is null) return;
        BellIcon.Visibility = _vm.NotifyOnFinish ? Visibility.Visible : Visibility.Collapsed;
    }

    // RebindInFlight — show the card-level "switching backend" overlay
    // while the session is being rebound.
    private void UpdateSwitchingOverlay()
    {
        if (_vm is null) return;
        SwitchingOverlay.Visibility = _vm.RebindInFlight ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateRemovingOverlay()
    {
        if (_vm is null) return;
        RemovingOverlay.Visibility = _vm.IsRemoving ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateAccentOverline()
    {
        if (_vm is null) return;
        var colour = _vm.AccentColor;
        // The overline is hidden when there is no accent colour, or when the skin draws its own
        // accent.
        if (string.IsNullOrEmpty(colour) || _activeSkin.RendersAccentColor)
        {
            // Hide the host overline when a skin provides its own accent
            // indicator.
            AccentOverline.Visibility = Visibility.Collapsed;
            return;
        }
        // Unparseable colour text yields null and hides the overline.
        var brush = HexToBrushConverter.TryGetBrush(colour);
        if (brush is not null)
        {
            AccentOverline.Background = brush;
            AccentOverline.Visibility = Visibility.Visible;
        }
        else
        {
            // Hide the adorner rather than render an accidental colour.
            AccentOverline.Visibility = Visibility.Collapsed;
        }
    }

    // -------------------------------------------------------------------
    // Data update debounce — coalesces bursts into one update per 16 ms.
    // -------------------------------------------------------------------

    private void ScheduleContractUpdate()
    {
        if (_vm is null) return;

        // The full contract is rebuilt from the VM on every observed change. Only the newest one
        // is posted, so intermediate values inside a window are dropped.
        _latestContract = BuildContract();

        // The contract is rebuilt even before navigation completes, so the init message posted
        // from NavigationCompleted carries the latest state. Nothing is scheduled until then.
        if (!_webViewReady) return;

        if (_updateDebounceTimer is null)
        {
            _updateDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(UpdateBatchIntervalMs),
            };
            _updateDebounceTimer.Tick += OnDebounceTick;
        }

        // The timer is only started if it is idle, and a running timer is never restarted. The
        // first change in a burst fixes the deadline, and later changes only refresh
        // _latestContract. A steady stream of changes therefore still posts about every 16 ms
        // instead of being held back until the stream stops.
        if (!_updateDebounceTimer.IsEnabled)
        {
            _updateDebounceTimer.Start();
        }
    }

    private void OnDebounceTick(object? sender, object e)
    {
        // Stopping first makes each tick a single post per burst. The next change starts a new 16
        // ms window.
        _updateDebounceTimer?.Stop();
        PostUpdateMessage();
    }

    // -------------------------------------------------------------------
    // Contract construction — delegated to SessionContractMapper
    // -------------------------------------------------------------------

    private SessionContractV1? BuildContract()
    {
        if (_vm is null) return null;
        var settings = GetBoardViewModel()?.Settings;
        var showUnseenMarker = settings?.ShowUnseenMarker ?? true;
        return SessionContractMapper.Build(_vm, _statusChangedAtUnixMs, showUnseenMarker);
    }

    // -------------------------------------------------------------------
    // postMessage to skin
    // -------------------------------------------------------------------

    // `init` message: type, the manifest's schema, theme, tweaks and the
    // session contract; v2 skins also receive their manifest `states` map.
    private void PostInitMessage()
    {
        // Reads the field once, so a concurrent rebuild can't swap the contract between the null
        // check and serialisation.
        var contract = _latestContract;
        if (contract is null || !_webViewReady) return;
        var sessionJson = SessionContractSerializer.Serialize(contract);
        var themeJson = SerializeCurrentTheme();
        var tweaksJson = SerializeCurrentTweaks();
        var schema = _activeSkin.Manifest.Schema;

        // Stays empty for v1 skins and for v2 skins with no states, so those skins receive no
        // "states" key at all.
        var statesJson = string.Empty;
        if (_isV2)
        {
            var states = _activeSkin.Manifest.States;
            if (states is not null && states.Count > 0)
            {
                statesJson = ",\"states\":" + SkinStatesSerializer.Serialize(states);
            }
        }

        string envelope =
            "{\"type\":\"init\"" +
            ",\"schema\":\"" + schema + "\"" +
            ",\"theme\":" + themeJson +
            ",\"tweaks\":" + tweaksJson +
            ",\"session\":" + sessionJson +
            statesJson +
            "}";

        TryPost(envelope);
    }

    // Theme-only message, re-sent on every host theme flip
    // so the runtime can re-bind palette without re-shipping
    // session/tweaks.
    public void PostThemeMessage()
    {
        if (!_webViewReady) return;
        var themeJson = SerializeCurrentTheme();
        TryPost("{\"type\":\"theme\",\"theme\":" + themeJson + "}");
    }

    // Fires from IThemeService.ThemeChanged. Hops onto the UI dispatcher
    // because the WebView2 PostWebMessageAsJson call must happen on the
    // UI thread.
    private void OnHostThemeChanged(object? sender, ResolvedTheme theme)
    {
        // The ready check is repeated inside the queued callback, because a reload or failure may
        // have cleared the flag before it runs.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            if (!_webViewReady) return;
            PostThemeMessage();
        });
    }

    // Serialise the host's current theme for the skin.
    // Falls back to "{}" if building the payload fails, so the skin
    // still renders.
    private string SerializeCurrentTheme()
    {
        try
        {
            // With no board or theme service, the default ResolvedTheme is used, so init still
            // carries a theme object.
            var resolved = _boardVmForTweaks?.ThemeService?.Current ?? default;
            return ThemePayloadSerializer.Serialize(SkinThemeProvider.BuildCurrent(resolved));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SkinCard {SessionId}: failed to build theme payload", _vm?.SessionId);
            return "{}";
        }
    }

    // Note: runtime reads `message.type === 'update'` and uses `message.session`
    // as the diff base — diff-at-source applies.
    private void PostUpdateMessage()
    {
        // Each update carries the full session contract plus the current tweaks, not only the
        // changed fields.
        var contract = _latestContract;
        if (contract is null || !_webViewReady) return;
        var sessionJson = SessionContractSerializer.Serialize(contract);
        var tweaksJson = SerializeCurrentTweaks();
        TryPost("{\"type\":\"update\",\"tweaks\":" + tweaksJson + ",\"session\":" + sessionJson + "}");
    }

    // Pulse finish — one-shot message sent alongside the host's finish
    // pulse animation.
    private void PostPulseFinishMessage()
    {
        if (!_webViewReady)
            return;

        TryPost("{\"type\":\"pulse-finish\"}");
    }

    // Snapshot current tweaks for the skin's runtime; "{}" unless the
    // board's active skin is this card's skin.
    private string SerializeCurrentTweaks()
    {
        // Tweaks are only sent to cards whose skin id matches the board's active skin, compared
        // case-insensitively. Cards rendering any other skin get "{}".
        var resolved = _boardVmForTweaks?.CurrentResolvedTweaks;
        if (resolved is not null)
        {
            var skin = _boardVmForTweaks!.ActiveSkin;
            if (skin is not null && string.Equals(skin.Manifest.Id, _activeSkin.Manifest.Id, StringComparison.OrdinalIgnoreCase))
            {
                return resolved.ToJson();
            }
        }
        return "{}";
    }

    private void OnTweakEditsBroadcast(object? sender, TweakEditsEventArgs e)
    {
        // Edits for other skins are ignored, using the same case-insensitive id comparison as
        // SerializeCurrentTweaks.
        if (!string.Equals(e.SkinId, _activeSkin.Manifest.Id, StringComparison.OrdinalIgnoreCase)) return;
        // Submit hands back a batch only when the coalescing window allows one at this time.
        // Otherwise the edit is held, and the flush timer has to push it out later, or a final
        // edit would never reach the skin.
        var ready = _tweakCoalescer.Submit(e.Edits, NowMs());
        if (ready is not null)
        {
            PostTweakEnvelope(ready);
        }
        else
        {
            EnsureTweakFlushTimer();
        }
    }

    // 16 ms DispatcherTimer that drains the tweak coalescer so the final
    // pending value reaches the skin once fresh edits stop arriving.
    private void EnsureTweakFlushTimer()
    {
        _tweakFlushTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(TweakCoalesceWindowMs),
        };
        // The unsubscribe-then-subscribe pair keeps exactly one Tick handler, because this method
        // runs again on every pending edit and from the tick itself.
        _tweakFlushTimer.Tick -= OnTweakFlushTick;
        _tweakFlushTimer.Tick += OnTweakFlushTick;
        if (!_tweakFlushTimer.IsEnabled)
        {
            _tweakFlushTimer.Start();
        }
    }

    // Coalescer drain tick. Restarts the timer only while edits are
    // still pending.
    private void OnTweakFlushTick(object? sender, object e)
    {
        // The timer is stopped before draining, and restarted below only while edits remain
        // pending. With no new edits, the loop ends after the last pending value is posted.
        _tweakFlushTimer?.Stop();
        var drained = _tweakCoalescer.DrainPending(NowMs());
        if (drained is not null)
        {
            PostTweakEnvelope(drained);
        }
        if (_tweakCoalescer.HasPending)
        {
            EnsureTweakFlushTimer();
        }
    }

    // Wire shape for a coalesced tweak message:
    //
    //   { type: "tweak", edits: { [tokenName]: <value> } }
    //
    // The skin runtime observes ONE coherent edit per frame regardless
    // of how many tokens the user touched inside the 16 ms window.
    private void PostTweakEnvelope(IReadOnlyDictionary<string, JsonElement> edits)
    {
        // An empty edit set is not posted, so the skin never receives a tweak message that changes
        // nothing.
        if (!_webViewReady || edits.Count == 0) return;
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "tweak");
            writer.WritePropertyName("edits");
            writer.WriteStartObject();
            foreach (var kvp in edits)
            {
                writer.WritePropertyName(kvp.Key);
                kvp.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        TryPost(Encoding.UTF8.GetString(stream.ToArray()));
    }

    /// <summary>
    /// Environment.TickCount64 is monotonic and unaffected by wall-clock changes, so coalescing
    /// windows stay correct across clock adjustments. Values are only compared to each other, never
    /// shown.
    /// </summary>
    private static long NowMs() => Environment.TickCount64;

    private void TryPost(string json)
    {
        try
        {
            // CoreWebView2 is null before EnsureCoreWebView2Async completes, so a post then is a
            // no-op.
            SkinWebView.CoreWebView2?.PostWebMessageAsJson(json);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "SkinCard {SessionId}: PostWebMessageAsJson failed", _vm?.SessionId);
        }
    }

    // -------------------------------------------------------------------
    // Host-side overlays — bell adornment + remove button.
    // The skin is intentionally unaware of the bell flag.
    // -------------------------------------------------------------------

    private void Bell_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Marking the tap handled keeps it from also reaching the card below the bell.
        e.Handled = true;
        if (_vm is null) return;
        _vm.NotifyOnFinish = false;
    }

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var boardVm = GetBoardViewModel();
        if (boardVm is not null)
        {
            await boardVm.RemoveSessionWithWorktreeCleanupAsync(_vm, XamlRoot);
        }
        else
        {
            // Without a board VM, the card is marked removing here, so the overlay shows before
            // the command runs.
            _vm.IsRemoving = true;
            _vm.RemoveSessionCommand.Execute(null);
        }
    }

    // -------------------------------------------------------------------
    // Card context menu. Right-click
    // on the drag overlay surfaces the per-card MenuFlyout; Chromium's
    // native menu is disabled via AreDefaultContextMenusEnabled = false.
    // -------------------------------------------------------------------

    private void Card_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (_vm is null) return;
        var boardVm = GetBoardViewModel();
        if (boardVm is null) return;

        // The right-tap fires on this card's DragOverlay, not the
        // WebView2; on close the menu hands focus back to the WebView2.
        var flyout = SessionCardMenuBuilder.Build(
            _vm, boardVm, XamlRoot, ActualTheme, () =>
            {
                // The focus callback runs when the flyout closes, which can be after the card has
                // been unloaded, hence the try.
                try { SkinWebView?.Focus(FocusState.Programmatic); }
                catch { /* host may not own the WebView when this fires */ }
            });
        // The position is taken relative to the overlay the flyout is anchored to, so the menu
        // opens at the pointer.
        flyout.ShowAt(sender as UIElement, new FlyoutShowOptions
        {
            Position = e.GetPosition(sender as UIElement),
        });
    }

    // -------------------------------------------------------------------
    // Failure recovery
    //
    // Any failure detected on the WebView (JS error, navigation failure,
    // rendering crash) shows an in-card failure panel with "Reset to
    // Default Skin" and "Reload", and is reported to the BoardViewModel,
    // so the one broken card recovers without affecting other cards.
    // -------------------------------------------------------------------

    // Show the failure panel for THIS card. The panel is in-card and the
    // WebView is hidden so the broken skin doesn't bleed through.
    private void ShowFailurePanel(string kind, string message)
    {
        // One-shot latch, so a burst of failures (several JS errors, then a process failure) fills
        // the panel and reports to the board only once. Reload is the only place that clears it.
        if (_hasFailed) return;
        _hasFailed = true;

        var skinId = _activeSkin.Manifest.Id;
        // The excerpt is capped at 200 characters. For example, a 250-character message shows 200
        // characters plus "…" (201 total), and the same excerpt goes to the board.
        var failureExcerpt = TruncateExcerpt(message, 200);

        FailureSkinIdText.Text = "Skin: " + skinId;
        FailureMessageText.Text = failureExcerpt;

        // Collapsing the WebView keeps a half-rendered skin from showing through the panel.
        SkinWebView.Visibility = Visibility.Collapsed;
        FailurePanel.Visibility = Visibility.Visible;

        GetBoardViewModel()?.RecordSkinRuntimeFailure(skinId, kind, failureExcerpt);
    }

    private static string TruncateExcerpt(string? s, int maxChars)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Null or empty input gives an empty string, so the panel shows no message line text.
        return s.Length <= maxChars ? s : (s.Substring(0, maxChars) + "…");
    }

    private async void ResetToDefaultSkinButton_Click(object sender, RoutedEventArgs e)
    {
        var boardVm = GetBoardViewModel();
        if (boardVm is null) return;
        // ResetToDefaultSkinAsync failures are logged only, and the failure panel stays visible.
        try { await boardVm.ResetToDefaultSkinAsync(); }
        catch (Exception ex) { _logger.Error(ex, "SkinCard: ResetToDefaultSkinAsync failed"); }
    }

    private void ReloadSkinButton_Click(object sender, RoutedEventArgs e)
    {
        // Reload is best-effort — reload the WebView so the active skin
        // gets another shot. If the skin still fails, the panel
        // re-appears with a refreshed message.
        _hasFailed = false;
        // Clearing the ready flag holds back every post until NavigationCompleted fires again for
        // the reloaded page. That handler then sets the flag and sends a fresh init, so the
        // reloaded skin starts from a full envelope rather than a diff.
        _webViewReady = false;
        FailurePanel.Visibility = Visibility.Collapsed;
        SkinWebView.Visibility = Visibility.Visible;
        try
        {
            SkinWebView.CoreWebView2?.Reload();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "SkinCard: reload failed");
            // This can show the panel again because _hasFailed was cleared just above.
            ShowFailurePanel("reload", $"Reload failed: {ex.Message}");
        }
    }

    // -------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------

    private BoardViewModel? GetBoardViewModel()
    {
        // The board VM is found by walking up the visual tree, so it is null while the card is
        // detached. Every caller tolerates that.
        var surface = FindParent<BoardSurface>(this);
        return surface?.ViewModel;
    }

    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        // Walks up the visual tree, not the logical tree, and returns the nearest match.
        var parent = VisualTreeHelper.GetParent(child);
        while (parent is not null)
        {
            if (parent is T typed) return typed;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }
}
