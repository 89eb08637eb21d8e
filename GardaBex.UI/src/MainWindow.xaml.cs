using System.ComponentModel;
using GardaBex.Core;
using GardaBex.Core.Notifications;
using GardaBex.Core.Theming;
using GardaBex.Core.Updates;
using GardaBex.Core.Usage;
using GardaBex.Persistence.Models;
using GardaBex.UI.Account;
using GardaBex.UI.Board;
using GardaBex.UI.FolderPicker;
using GardaBex.UI.Lock;
using GardaBex.UI.MainWindowSupport;
using GardaBex.UI.Notifications;
using GardaBex.UI.Updates;
using GardaBex.UI.Usage;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Serilog;
using Windows.System;
using WinRT.Interop;

namespace GardaBex.UI;

/// <summary>
/// The board window: the command row (new session, back to board, worktrees, remove stopped,
/// usage meters, what's new, settings, design, account), the payment soft-warn banner, the
/// sidebar beside the board canvas with the focused session, the New Session surface and the
/// release notes laid over the canvas while open, and the toast bar. It does the wiring only
/// the window can do (XAML root, HWND, folder picker, toast bar, restart for update, slot
/// hotkeys, usage probe, taskbar notifications, theme) and confirms quitting through
/// <see cref="QuitGuard"/> before running the app's shutdown.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly Func<Task> _exitAsync;
    private readonly Settings _settings;
    private readonly Func<IReadOnlyList<Session>> _sessionsProvider;
    private readonly NotificationServiceContainer _notificationContainer;
    private readonly IUpdateService _updateService;
    private readonly ThemeService _themeService;
    private readonly nint _hwnd;
    private readonly BadgeIconCache _badgeIcons = new();
    private readonly Win32TaskbarSurface _taskbar;
    private readonly AppNotificationPopupService _popups;
    private readonly TaskbarNotificationService _notifications;

    /// <summary>Created on the first Account open and kept: it has no way to unsubscribe.</summary>
    private SubscriptionViewModel? _subscriptionViewModel;

    /// <summary>True while the quit confirmation or the shutdown runs.</summary>
    private bool _closing;

    /// <summary>Set when the shutdown starts, so a quit and a restart never run it twice.</summary>
    private bool _shutdownStarted;

    /// <summary>Set once the shutdown has run, so the final close is let through.</summary>
    private bool _closeAllowed;

    public MainWindow(
        BoardViewModel boardViewModel,
        Func<Task> exitAsync,
        Settings settings,
        Func<IReadOnlyList<Session>> sessionsProvider,
        UsageProbeServiceContainer usageContainer,
        BoardUsageProbeService boardUsageProbe,
        NotificationServiceContainer notificationContainer,
        IUpdateService updateService,
        ThemeService themeService)
    {
        ViewModel = boardViewModel;
        _exitAsync = exitAsync;
        _settings = settings;
        _sessionsProvider = sessionsProvider;
        _notificationContainer = notificationContainer;
        _updateService = updateService;
        _themeService = themeService;

        // The what's-new button view model must exist before the bindings first read it.
        boardViewModel.WireWhatsNewButton();
        InitializeComponent();

        _hwnd = WindowNative.GetWindowHandle(this);
        boardViewModel.SetOwnerHwnd(_hwnd);
        boardViewModel.BrowseFolderAsync = start => new Win32FolderPicker().PickAsync(start, _hwnd);
        boardViewModel.WireToastBar(ToastBar, boardViewModel.Dispatcher);
        boardViewModel.RequestRestartForUpdate = () => _ = RestartForUpdateAsync();
        boardViewModel.HydrateSlotBindings();
        boardViewModel.SetSubmitModeOnAllViews(settings.SubmitWithoutCollapseInverted);

        SidebarView.Initialize(boardViewModel);
        BoardSurfaceView.ViewModel = boardViewModel;
        FocusSurfaceView.Initialize(boardViewModel.FocusViewModel);
        if (boardViewModel.EntitlementService is { } entitlement && boardViewModel.BillingService is { } billing)
        {
            SoftWarnBannerView.ViewModel = new SoftWarnBannerViewModel(entitlement, billing, Log.Logger);
        }
        AccountButton.Visibility = boardViewModel.IdentityService is not null && boardViewModel.IdentityStateMachine is not null
            ? Visibility.Visible
            : Visibility.Collapsed;

        boardViewModel.PropertyChanged += OnBoardPropertyChanged;
        UpdateOverlays();
        AddSlotAccelerators();
        RootGrid.Loaded += (_, _) => boardViewModel.SetXamlRoot(RootGrid.XamlRoot);

        // Theme: the resolved theme drives the whole tree; changes arrive off the UI thread.
        ApplyTheme(themeService.Current);
        themeService.ThemeChanged += (_, theme) => DispatcherQueue.TryEnqueue(() =>
        {
            ApplyTheme(theme);
            boardViewModel.BroadcastAppearanceForInheritingSessions();
        });

        // Usage meters: the host owns the container; the window supplies the real probe.
        usageContainer.SetInner(boardUsageProbe);
        _ = StartUsageProbeAsync(usageContainer);

        // Session-finish notifications: taskbar flash + badge + desktop pop-up while the
        // window is not in front; the window coming to the front clears them.
        _taskbar = new Win32TaskbarSurface(_hwnd);
        _popups = new AppNotificationPopupService(() => DispatcherQueue.TryEnqueue(BringToFront), Log.Logger);
        _notifications = new TaskbarNotificationService(
            _taskbar, new WindowFocusProbe(_hwnd), _badgeIcons, _popups, boardViewModel.Dispatcher);
        notificationContainer.SetInner(_notifications);
        Activated += OnWindowActivated;

        AppWindow.Closing += OnAppWindowClosing;
    }

    /// <summary>The board; root of the window's bindings.</summary>
    public BoardViewModel ViewModel { get; }

    /// <summary>The what's-new button is dimmed when no update is waiting.</summary>
    public double DimmedOpacity(bool isDimmed) => isDimmed ? 0.5 : 1.0;

    private void OnBoardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(BoardViewModel.FocusedSession):
            case nameof(BoardViewModel.IsNewSessionSurfaceVisible):
            case nameof(BoardViewModel.CurrentNewSessionViewModel):
            case nameof(BoardViewModel.WhatsNewPageViewModel):
                if (DispatcherQueue.HasThreadAccess)
                {
                    UpdateOverlays();
                }
                else
                {
                    DispatcherQueue.TryEnqueue(UpdateOverlays);
                }
                break;
        }
    }

    /// <summary>
    /// Shows the focus surface while a session is focused, the New Session surface while it is
    /// open, and a fresh release-notes page for each what's-new view model.
    /// </summary>
    private void UpdateOverlays()
    {
        var focused = ViewModel.FocusedSession is not null;
        FocusSurfaceView.Visibility = focused ? Visibility.Visible : Visibility.Collapsed;
        BackToBoardButton.Visibility = focused ? Visibility.Visible : Visibility.Collapsed;

        var newSession = ViewModel.CurrentNewSessionViewModel;
        if (ViewModel.IsNewSessionSurfaceVisible && newSession is not null)
        {
            if (!ReferenceEquals(NewSessionSurfaceView.ViewModel, newSession))
            {
                NewSessionSurfaceView.Initialize(newSession);
            }
            NewSessionHost.Visibility = Visibility.Visible;
        }
        else
        {
            NewSessionHost.Visibility = Visibility.Collapsed;
        }

        var whatsNew = ViewModel.WhatsNewPageViewModel;
        var shown = WhatsNewHost.Children.Count > 0 ? (WhatsNewHost.Children[0] as FrameworkElement)?.Tag : null;
        if (!ReferenceEquals(shown, whatsNew))
        {
            // The page wires its web views on Loaded, so each view model gets a new page.
            WhatsNewHost.Children.Clear();
            if (whatsNew is not null)
            {
                var page = new WhatsNewPage { Tag = whatsNew };
                page.Initialize(whatsNew);
                WhatsNewHost.Children.Add(page);
            }
            WhatsNewHost.Visibility = whatsNew is not null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Ctrl+1..Ctrl+9 focus the session bound to that slot.</summary>
    private void AddSlotAccelerators()
    {
        for (var slot = 1; slot <= 9; slot++)
        {
            var bound = slot;
            var accelerator = new KeyboardAccelerator
            {
                Key = VirtualKey.Number1 + (slot - 1),
                Modifiers = VirtualKeyModifiers.Control,
            };
            accelerator.Invoked += (_, args) =>
            {
                ViewModel.RecallSlot(bound);
                args.Handled = true;
            };
            RootGrid.KeyboardAccelerators.Add(accelerator);
        }
        RootGrid.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    private void ApplyTheme(ResolvedTheme theme)
    {
        RootGrid.RequestedTheme = theme == ResolvedTheme.Light ? ElementTheme.Light : ElementTheme.Dark;
    }

    private static async Task StartUsageProbeAsync(UsageProbeServiceContainer usageContainer)
    {
        try
        {
            await usageContainer.StartAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Usage probe failed to start; the usage meters stay empty.");
        }
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            _notifications.ClearAll();
        }
    }

    /// <summary>Restores and activates the window (a finish pop-up was clicked).</summary>
    private void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
        {
            presenter.Restore();
        }
        Activate();
    }

    // ------- Settings, design and account ------------------------------

    private async void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await OpenSettingsAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Settings dialog failed.");
        }
    }

    private async Task OpenSettingsAsync()
    {
        var board = ViewModel;
        var current = board.Settings;
        var audio = board.AudioOutput;

        var sounds = new SoundsSectionViewModel();
        sounds.Apply(board.ActiveSkin, current);
        if (audio is not null)
        {
            sounds.AttachAudio(audio, board.Dispatcher);
        }

        var dialog = new SettingsDialog(_hwnd)
        {
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme,
            AutoCollapseOnWorking = current.AutoCollapseOnWorking,
            SubmitWithoutCollapseInverted = current.SubmitWithoutCollapseInverted,
            GitExecutablePath = current.GitExecutablePath,
            ShellCommand = current.ShellCommand,
            CommentIntro = current.CommentIntro,
            ShowUnseenMarker = current.ShowUnseenMarker,
            NotifyOnFinishDefault = current.NotifyOnFinishDefault,
            TurnEndMinSeconds = current.TurnEndMinSeconds,
            SendDiagnosticReports = current.SendDiagnosticReports == true,
            AnthropicMaxTokens = board.AnthropicMaxTokens,
            UserLimitKTokens = current.ContextMeter.UserLimitTokens / 1000.0,
            WarningKTokens = current.ContextMeter.WarningTokens / 1000.0,
            CriticalKTokens = current.ContextMeter.CriticalTokens / 1000.0,
            UpdateFeedUrl = current.UpdateFeedUrl,
            Sounds = sounds,
        };

        var upgradeRequested = false;
        dialog.ConfigureSoundGating(board.Capabilities.SoundEnabled, () =>
        {
            upgradeRequested = true;
            dialog.Hide();
        });

        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        finally
        {
            sounds.DetachAudio();
        }

        if (upgradeRequested)
        {
            await OpenUpgradeAsync();
            return;
        }
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // An untouched diagnostics box keeps "not asked yet" instead of recording an opt-out.
        bool? diagnostics = dialog.SendDiagnosticReports == (current.SendDiagnosticReports == true)
            ? null
            : dialog.SendDiagnosticReports;
        await board.SaveSettingsAsync(
            autoCollapseOnWorking: dialog.AutoCollapseOnWorking,
            submitWithoutCollapseInverted: dialog.SubmitWithoutCollapseInverted,
            gitExecutablePath: dialog.GitExecutablePath,
            userLimitTokens: dialog.UserLimitKTokens is double limit ? (int)Math.Round(limit * 1000) : null,
            warningTokens: (int)Math.Round(dialog.WarningKTokens * 1000),
            criticalTokens: (int)Math.Round(dialog.CriticalKTokens * 1000),
            notifyOnFinishDefault: dialog.NotifyOnFinishDefault,
            updateFeedUrl: dialog.UpdateFeedUrl,
            soundMasterVolume: sounds.MasterVolume,
            skinSoundVolumes: sounds.BuildUpdatedSkinSoundVolumes(),
            turnEndMinSeconds: dialog.TurnEndMinSeconds,
            sendDiagnosticReports: diagnostics,
            showUnseenMarker: dialog.ShowUnseenMarker,
            soundOutputDeviceProvided: audio is not null,
            soundOutputDeviceId: sounds.SelectedDeviceId,
            commentIntro: dialog.CommentIntro,
            shellCommand: dialog.ShellCommand);
    }

    private async void OnDesignClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await OpenDesignAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Design dialog failed.");
        }
    }

    /// <summary>
    /// The board-wide appearance: the default terminal appearance, the theme and the skin. The
    /// dialog applies the theme and the skin tweaks itself; the rest is saved on Apply.
    /// </summary>
    private async Task OpenDesignAsync()
    {
        var board = ViewModel;
        var current = board.Settings;
        var dialog = new CustomizeTerminalDialog(current.TerminalForeground, current.TerminalBackground,
            current.TerminalFontFamily, current.TerminalFontSize, current.TerminalLineHeight, showResetButton: false)
        {
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme,
        };
        dialog.ConfigureGating(board.Capabilities.PersonalizationUnlocked, () => board.BrowserLauncher.Launch(board.UpgradeUrl));
        dialog.ConfigureTheme(_themeService.Mode, _themeService, board.SaveThemeAsync);
        dialog.ConfigureSkins(board);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await board.SaveDefaultTerminalAppearanceAsync(dialog.SelectedForeground, dialog.SelectedBackground,
            dialog.SelectedFontFamily, dialog.SelectedFontSize, dialog.SelectedLineHeight);
        if (dialog.SelectedSkinId is { } skinId && skinId != current.ActiveSkinId)
        {
            await board.ApplySkinAsync(skinId);
        }
    }

    /// <summary>The sound upsell: the account dialog when sign-in exists, else the upgrade page.</summary>
    private async Task OpenUpgradeAsync()
    {
        if (ViewModel.IdentityService is not null && ViewModel.IdentityStateMachine is not null)
        {
            await OpenAccountAsync();
        }
        else
        {
            ViewModel.BrowserLauncher.Launch(ViewModel.UpgradeUrl);
        }
    }

    private async void OnAccountClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await OpenAccountAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Account dialog failed.");
        }
    }

    private async Task OpenAccountAsync()
    {
        var board = ViewModel;
        if (board.IdentityService is not { } identity || board.IdentityStateMachine is not { } stateMachine)
        {
            return;
        }

        if (_subscriptionViewModel is null
            && board.BillingService is { } billing
            && board.EntitlementService is { } entitlement)
        {
            _subscriptionViewModel = new SubscriptionViewModel(billing, entitlement);
        }

        using var account = new AccountViewModel(
            identity,
            stateMachine,
            board.RefreshScheduler,
            board.BrowserLauncher,
            board.UpgradeUrl,
            board.EntitlementService);
        var dialog = new AccountDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme,
            Title = "Account",
            CloseButtonText = "Close",
            ViewModel = account,
            SubscriptionViewModel = _subscriptionViewModel,
        };
        await dialog.ShowAsync();
    }

    // ------- Quit and restart ------------------------------------------

    private async void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeAllowed)
        {
            return;
        }

        // The close waits for the confirmation and the shutdown; the window is closed again
        // from ShutdownAndCloseAsync once they are done.
        args.Cancel = true;
        if (_closing)
        {
            return;
        }

        _closing = true;
        var decision = new QuitGuard().Evaluate(_sessionsProvider(), _settings.ConfirmBeforeQuit);
        if (decision.ShouldShowDialog && !await ConfirmQuitAsync(decision.ActiveSessionCount))
        {
            _closing = false;
            return;
        }

        await ShutdownAndCloseAsync();
    }

    private async Task<bool> ConfirmQuitAsync(int activeSessionCount)
    {
        var dialog = new ContentDialog
        {
            Title = "Quit?",
            Content = activeSessionCount == 1
                ? "1 session is still running. Quitting stops it."
                : $"{activeSessionCount} sessions are still running. Quitting stops them.",
            PrimaryButtonText = "Quit",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme,
        };
        try
        {
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        catch (Exception ex)
        {
            // Another dialog is open: keep the app running rather than quit unasked.
            Log.Warning(ex, "Quit confirmation could not be shown.");
            return false;
        }
    }

    /// <summary>
    /// Runs the app's shutdown (sessions, layout, services), then closes the window for real,
    /// which ends the app. Notifications are detached first so a finish raised while sessions
    /// stop touches nothing being torn down.
    /// </summary>
    private async Task ShutdownAndCloseAsync()
    {
        if (_shutdownStarted)
        {
            return;
        }

        _shutdownStarted = true;
        _closing = true;
        _notificationContainer.SetInner(new NullNotificationService());
        _notifications.ClearAll();
        try
        {
            await _exitAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Shutdown failed; closing anyway.");
        }
        finally
        {
            _popups.Dispose();
            _taskbar.Dispose();
            _badgeIcons.Dispose();
            _closeAllowed = true;
            Close();
        }
    }

    /// <summary>
    /// The release notes' "Restart to apply": hands the staged build to the updater (which
    /// waits for this process to exit, applies it and relaunches), then shuts down. A build
    /// that is not installed has no updater, so the app stays open.
    /// </summary>
    private async Task RestartForUpdateAsync()
    {
        try
        {
            await _updateService.ApplyAndRestartAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Applying the update failed.");
            ViewModel.ShowErrorToast("Update", "Applying the update failed: " + ex.Message);
            return;
        }

        if (!_updateService.IsInstalled)
        {
            return;
        }

        DispatcherQueue.TryEnqueue(() => _ = ShutdownAndCloseAsync());
    }
}
