using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using WinRT;
using Windows.System;

namespace GardaBex.UI.Updates;

/// <summary>
/// Overlay page that shows the current install's version + release notes,
/// optionally an advertised (new) version, and the action button.
/// State is taken from <see cref="WhatsNewPageViewModel"/>.
/// </summary>
public sealed partial class WhatsNewPage : UserControl
{
    private WhatsNewPageViewModel? _viewModel;
    private bool _advertisedWebViewReady;
    private bool _runningWebViewReady;
    private bool _initialSelectionDone;
    private bool _suppressChannelToggleHandler;

    public WhatsNewPage()
    {
        InitializeComponent();

        // Ctrl+B closes the page.
        var closeAccelerator = new KeyboardAccelerator
        {
            Key = VirtualKey.B,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        };
        // Ctrl+B closes the page through the same BackCommand as the Back button and Esc.
        closeAccelerator.Invoked += (_, args) =>
        {
            _viewModel?.BackCommand.Execute(null);
            args.Handled = true;
        };
        KeyboardAccelerators.Add(closeAccelerator);
        // Hidden placement keeps the Ctrl+B shortcut from appearing in tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Attaches the view model, subscribes to its property changes and
    /// syncs the controls with its state.
    /// </summary>
    public void Initialize(WhatsNewPageViewModel viewModel)
    {
        _viewModel = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        ApplyViewModelState();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // WebView2 needs the CoreWebView2 initialized before it can render.
        // We do it once per view and keep the tabs in a "preloaded" state.
        await InitializeWebViewAsync(AdvertisedNotesView, advertised: true);
        await InitializeWebViewAsync(RunningNotesView, advertised: false);

        // Preload both notes so switching tabs is instant.
        _pendingAdvertisedHtml = _viewModel?.AdvertisedVersionNotesHtml ?? string.Empty;
        _pendingRunningHtml = _viewModel?.RunningVersionNotesHtml ?? string.Empty;

        // Apply theme to the HTML CSS vars
        ActualThemeChanged += OnActualThemeChanged;
        // The views already navigated during initialization, possibly with older text. This pass
        // shows the notes just read from the view model.
        if (_advertisedWebViewReady) NavigateToHtml(AdvertisedNotesView, _pendingAdvertisedHtml, ActualTheme);
        if (_runningWebViewReady) NavigateToHtml(RunningNotesView, _pendingRunningHtml, ActualTheme);

        ApplyViewModelState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // ActualThemeChanged is subscribed on each Loaded. Removing it here keeps repeated
        // load/unload cycles from stacking handlers.
        ActualThemeChanged -= OnActualThemeChanged;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
    }

    private string _pendingAdvertisedHtml = string.Empty;
    private string _pendingRunningHtml = string.Empty;

    private void OnActualThemeChanged(FrameworkElement sender, object args)
    {
        if (_advertisedWebViewReady) NavigateToHtml(AdvertisedNotesView, _pendingAdvertisedHtml, ActualTheme);
        if (_runningWebViewReady) NavigateToHtml(RunningNotesView, _pendingRunningHtml, ActualTheme);
    }

    /// <summary>
    /// Ensures <c>CoreWebView2</c> is initialized for the given view and that
    /// it doesn't run scripts or show dialogs. Sets a flag on success;
    /// on failure the view is hidden.
    /// </summary>
    private async Task InitializeWebViewAsync(WebView2 view, bool advertised)
    {
        try
        {
            // A transparent host, together with the CSS background:transparent, lets the page's
            // own background show behind the notes.
            view.DefaultBackgroundColor = Microsoft.UI.Colors.Transparent;

            // CoreWebView2 stays null until this completes, so the settings below can only be
            // applied after the await.
            await view.EnsureCoreWebView2Async();
            var core = view.CoreWebView2;
            // Keep WebView2 inert: no scripts, no dialogs, no status bar, no context menu, no dev tools.
            core.Settings.IsScriptEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            // The ready flag is set before the first navigation. Every later navigation checks it,
            // so nothing is sent to a view that is not ready.
            if (advertised)
            {
                _advertisedWebViewReady = true;
                // This renders whatever HTML is pending at this moment. OnLoaded refreshes the
                // pending text afterwards and navigates again.
                NavigateToHtml(view, _pendingAdvertisedHtml, ActualTheme);
            }
            else
            {
                _runningWebViewReady = true;
                NavigateToHtml(view, _pendingRunningHtml, ActualTheme);
            }
        }
        catch
        {
            // Any failure hides the view. Its ready flag stays false, so every later
            // NavigateToHtml call skips it.
            view.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Writes an HTML fragment into the WebView2 document with an inline style block
    /// for the calling theme. Keeps the page self-contained (no external CSS request).
    /// </summary>
    private static void NavigateToHtml(WebView2 view, string htmlFragment, ElementTheme theme)
    {
        view.NavigateToString(WrapWithStyle(htmlFragment, theme));
    }

    /// <summary>
    /// Wraps the HTML fragment in a full document with inline CSS so
    /// the surface matches the calling theme (dark unless the theme is light).
    /// </summary>
    private static string WrapWithStyle(string fragment, ElementTheme theme)
    {
        // Null, empty or whitespace-only notes become a dimmed placeholder, so the view never
        // shows a blank page.
        if (string.IsNullOrWhiteSpace(fragment))
        {
            fragment = "<p style=\"opacity:.6\">(no release notes for this version)</p>";
        }

        // Only ElementTheme.Light gets the light palette. Dark and Default both fall to the dark
        // colors.
        var isLight = theme == ElementTheme.Light;
        var textColor = theme == ElementTheme.Light ? "#171717" : "#cccccc";
        var headingColor = isLight ? "#000000" : "#ffffff";
        var codeBg = isLight ? "#eeeeee" : "#2a2a2a";
        var linkColor = isLight ? "#2563eb" : "#7cb9ff";

        // The fragment is inserted into the body as is. The style block is inline, so no
        // stylesheet has to be fetched.
        return $$"""
<!DOCTYPE html>
<html><head><meta charset='utf-8'/>
<style>
  html,body{margin:0;padding:24px 28px;background:transparent;color:{{textColor}};font-family:'Segoe UI',sans-serif;font-size:13px;line-height:1.55;}
  h1,h2,h3{margin:.5em 0;color:{{headingColor}};}
  ul{margin:.4em 0 .8em 1.2em;padding:0;}
  li{margin:.15em 0;}
  p{margin:.4em 0;}
  code{background:{{codeBg}};padding:1px 5px;border-radius:3px;font-family:'Cascadia Mono','Consolas',monospace;font-size:12px;}
  a{color:{{linkColor}};}
</style></head><body>{{fragment}}</body></html>
""";
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every property change, whatever its name, reapplies the full state. That includes
        // re-navigating both note views.
        ApplyViewModelState();
    }

    /// <summary>
    /// Pushes the view model's state into the XAML controls.
    /// </summary>
    private void ApplyViewModelState()
    {
        if (_viewModel is null) return;

        // This one flag decides three things: whether the advertised tab is enabled, which tab is
        // first selected, and whether the primary button shows.
        var hasNew = _viewModel.AdvertisedVersionHeaderVisible;

        // Tab headers
        AdvertisedTab.Text = "New Version available";
        AdvertisedTab.IsEnabled = hasNew;
        RunningTab.Text = "History";

        // Picking up initial selection only once so the user's tab choice is kept
        // on later state updates.
        if (!_initialSelectionDone)
        {
            _initialSelectionDone = true;
            if (hasNew)
            {
                AdvertisedTab.IsSelected = true;
            }
            else
            {
                RunningTab.IsSelected = true;
            }
        }
        else if (!hasNew && AdvertisedTab.IsSelected)
        {
            // No update is advertised any more: snap back to the running-version tab
            // so the now-empty advertised tab doesn't linger in the foreground.
            RunningTab.IsSelected = true;
        }

        // Push latest notes into whichever webviews are ready.
        _pendingAdvertisedHtml = _viewModel.AdvertisedVersionNotesHtml;
        if (_advertisedWebViewReady)
        {
            NavigateToHtml(AdvertisedNotesView, _pendingAdvertisedHtml, ActualTheme);
        }
        _pendingRunningHtml = _viewModel.RunningVersionNotesHtml;
        if (_runningWebViewReady)
        {
            NavigateToHtml(RunningNotesView, _pendingRunningHtml, ActualTheme);
        }

        // Primary button is shown only when an update is advertised and the
        // advertised tab is selected.
        PrimaryButton.Visibility = hasNew && AdvertisedTab.IsSelected
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Action area
        PrimaryButtonCaptionText.Text = _viewModel.PrimaryButtonCaption;
        PrimaryButtonProgress.Visibility = _viewModel.PrimaryButtonProgressVisible
            ? Visibility.Visible
            : Visibility.Collapsed;
        PrimaryButtonProgress.Value = _viewModel.PrimaryButtonProgressValue;
        InlineErrorText.Text = _viewModel.InlineErrorText;
        // The error line is shown only when the text is non-empty. Null and "" both collapse it.
        InlineErrorText.Visibility = string.IsNullOrEmpty(_viewModel.InlineErrorText)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Channel selection — suppress the Toggled event while we sync the
        // checked state so we don't fire a phantom SetChannelAsync call.
        _suppressChannelToggleHandler = true;
        // The flag is cleared in finally, so a throwing setter cannot leave the toggle permanently
        // ignored.
        try
        {
            ChannelToggle.IsOn = _viewModel.IsPrereleaseChannel;
            ChannelToggle.IsEnabled = _viewModel.IsChannelToggleEnabled;
            // An empty or null hint falls back to the generic channel description.
            ToolTipService.SetToolTip(ChannelToggle, string.IsNullOrEmpty(_viewModel.ChannelToggleHint)
                ? "Switch between stable and prerelease update channels"
                : _viewModel.ChannelToggleHint);
        }
        finally
        {
            _suppressChannelToggleHandler = false;
        }
    }

    private void NotesTabs_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // The check is by identity against the named item. A selection of null or of any other
        // item counts as the running tab.
        var nowOnAdvertised = ReferenceEquals(sender.SelectedItem, AdvertisedTab);
        AdvertisedNotesView.Visibility = nowOnAdvertised ? Visibility.Visible : Visibility.Collapsed;
        RunningNotesView.Visibility = nowOnAdvertised ? Visibility.Collapsed : Visibility.Visible;
        // With no view model attached, the page acts as if no update is advertised and keeps the
        // button hidden.
        var hasNew = _viewModel?.AdvertisedVersionHeaderVisible ?? false;
        PrimaryButton.Visibility = nowOnAdvertised && hasNew
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel?.BackCommand.Execute(null);
    }

    private void CheckNowButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel?.CheckNowCommand.Execute(null);
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel?.PrimaryButtonCommand.Execute(null);
    }

    private async void OnChannelToggleChanged(object sender, RoutedEventArgs e)
    {
        // Setting IsOn in code raises Toggled too. This flag, set by ApplyViewModelState, makes
        // those programmatic changes return here, so only user flips reach SetChannelAsync.
        if (_suppressChannelToggleHandler) return;
        if (_viewModel is null) return;
        // Once this await resumes, the code does nothing further, so there is no UI work left to
        // run after it.
        await _viewModel.SetChannelAsync(ChannelToggle.IsOn).ConfigureAwait(false);
    }

    /// <summary>
    /// Esc key closes the page.
    /// </summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Esc arrives through the UserControl's KeyDown, wired in XAML. It is marked handled so it
        // does not bubble further.
        if (e.Key == VirtualKey.Escape)
        {
            _viewModel?.BackCommand.Execute(null);
            e.Handled = true;
        }
    }
}
