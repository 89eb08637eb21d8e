using System.Net.Http;
using GardaBex.Core;
using GardaBex.Core.Entitlement;
using GardaBex.Core.Events;
using GardaBex.Core.HookChannel;
using GardaBex.Core.ModelPicker;
using GardaBex.Core.Notifications;
using GardaBex.Core.Diagnostics;
using GardaBex.Core.Shell;
using GardaBex.Core.Theming;
using GardaBex.App.Diagnostics;
using GardaBex.Core.Updates;
using GardaBex.Core.Usage;
using GardaBex.Billing;
using GardaBex.ConPty;
using GardaBex.Identity;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using GardaBex.Git;
using GardaBex.Sound;
using GardaBex.UI;
using GardaBex.UI.Board;
using GardaBex.UI.ModelPicker;
using GardaBex.UI.Terminal;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using Serilog;
using Windows.Foundation;
using WinRT.Interop;

namespace GardaBex.App;

/// <summary>
/// Manual dependency injection — every service is created here exactly once and
/// passed to its consumers. <see cref="BuildAsync"/> builds the services that need
/// no UI thread, then builds the view models and the main window on the dispatcher.
/// </summary>
internal static class CompositionRoot
{
    private static UsageProbeServiceContainer? _usageProbeContainer;
    private static ShellSessionManager? _shellSessionManager;
    private static GardaBex.Sound.NAudioDeviceCatalog? _audioDeviceCatalog;
    private static GardaBex.Sound.MMNotificationClientAdapter? _audioNotificationAdapter;
    private static System.Net.Http.HttpClient? _identityHttpClient;
    private static System.Net.Http.HttpClient? _billingHttpClient;
    private static GardaBex.Core.Theming.ThemeService? _themeServiceImpl;
    private static SystemEventLogger? _systemEventLogger;

    internal static ILogger Logger { get; private set; } = null!;
    internal static SessionManager SessionManager { get; private set; } = null!;
    internal static ITerminalViewFactory TerminalViewFactory { get; private set; } = null!;
    internal static BoardViewModel BoardViewModel { get; private set; } = null!;
    internal static MainWindow MainWindow { get; private set; } = null!;
    internal static IModelPickerProbeService ModelPickerProbeService { get; private set; } = null!;
    internal static NotificationServiceContainer NotificationContainer { get; private set; } = null!;
    internal static SoundCueServiceContainer SoundContainer { get; private set; } = null!;
    internal static GardaBex.Sound.AudioOutputCoordinator AudioCoordinator { get; private set; } = null!;
    internal static GardaBex.Sound.IAudioDeviceCatalog AudioDeviceCatalog { get; private set; } = null!;
    internal static GardaBex.Core.Updates.IUpdateService UpdateService { get; private set; } = null!;
    internal static GardaBex.Identity.IdentityService? IdentityService { get; private set; }
    internal static GardaBex.Identity.IdentityStateMachine? IdentityStateMachine { get; private set; }
    internal static GardaBex.Identity.RefreshScheduler? RefreshScheduler { get; private set; }
    internal static GardaBex.Billing.IBillingService? BillingService { get; private set; }
    internal static GardaBex.Core.Entitlement.IEntitlementService? EntitlementService { get; private set; }
    internal static GardaBex.Core.Theming.IThemeService ThemeService { get; private set; } = null!;

    internal static async Task BuildAsync(DispatcherQueue dispatcher)
    {
        var log = LoggingFactory.CreateLogger(Serilog.Events.LogEventLevel.Information, true);
        Logger = log;
        Serilog.Log.Logger = log;

        // Two different migrations ran in Program.Main: one-shot Core move, then
        // in-root "Ixberix-Data" migration. Each emitted startup breadcrumbs;
        // now that the file-backed sink is alive, mirror them to the log file
        // so users can self-diagnose without external tooling.
        var folderMigration = Program.LegacyFolderMigration;
        if (folderMigration is not null)
        {
            log.Information(
                "Startup migration (GardaBex→Ixberix folders): moved {Moved}, skipped {Skipped}.",
                folderMigration.EntriesMoved, folderMigration.EntriesSkipped);
        }
        var inRootMigration = Program.InRootDataMigration;
        if (inRootMigration is not null)
        {
            log.Information(
                "Startup migration (install-root → Ixberix-Data): moved {Moved}, skipped {Skipped}.",
                inRootMigration.EntriesMoved, inRootMigration.EntriesSkipped);
        }

        var clock = GardaBex.Core.SystemClock.Instance;
        var fileSystem = DefaultFileSystem.Instance;
        var stateStore = new JsonStateStore(fileSystem, log);
        var settingsStore = new JsonSettingsStore(fileSystem, log);
        var recentDirectoriesStore = new JsonRecentDirectoriesStore(fileSystem, log);
        var manuallyAddedReposStore = new JsonManuallyAddedReposStore(fileSystem, log);

        var ptyFactory = new GardaBex.ConPty.ConPtySessionFactory();
        // The UsageProbeService construction lives in
        // BoardUsageProbeService inside GardaBex.UI (it needs the
        // SynchronizationContext-bound Dispatcher). Host just owns the
        // container.
        var usageProbeContainer = new UsageProbeServiceContainer();
        _usageProbeContainer = usageProbeContainer;
        var notificationContainer = new NotificationServiceContainer();
        NotificationContainer = notificationContainer;
        var soundContainer = new SoundCueServiceContainer();
        SoundContainer = soundContainer;
        // Initial snapshot used by BoardViewModel construction; the live store handles
        // updates via SetDefaultMode / SetDefaultLaunchProfile. Captured before the
        // UI-thread work is dispatched.
        Settings initialSettingsSnapshot = await settingsStore.LoadAsync();
        var settings = initialSettingsSnapshot;

        // Theme service. Constructed BEFORE BoardViewModel because the VM
        // snapshots ThemeMode into its Theme/ThemeModeOptions properties at construction.
        //
        // Disposal lives in ShutdownAsync (singleton lifetime; cheap object).
        var themeServiceImpl = new ThemeService(initialSettingsSnapshot.Theme);
        _themeServiceImpl = themeServiceImpl;
        ThemeService = themeServiceImpl;
        log.Information(
            "Theme service initialised: Mode={Mode} Resolved={Resolved}.",
            themeServiceImpl.Mode, themeServiceImpl.Current);

        // Update service — wraps Velopack against the feed URL from settings.json.
        //
        // The feed URL is read from the live BoardViewModel settings once the VM exists,
        // falling back to the initial snapshot, so a feed URL saved in-app feeds the
        // next check without an app restart.
        var updateService = new GardaBex.App.Updates.VelopackUpdateService(
            getFeedUrl: () => BoardViewModel?.Settings.UpdateFeedUrl
                                    ?? initialSettingsSnapshot.UpdateFeedUrl,
            logger: log);
        UpdateService = updateService;

        // Identity + billing wiring. Identity is live when ClerkBuildConfig.IsConfigured;
        // billing and entitlement additionally need PaddleBuildConfig.IsConfigured. Otherwise
        // the fields stay null and no identity or billing traffic happens.
        //
        // IdentityStateMachine and the services that depend on it are constructed BEFORE
        // BoardViewModel so they can be passed to its constructor.
        if (ClerkBuildConfig.IsConfigured)
        {
            var clerkSettings = new ClerkSettings(
                OAuthAuthorizeUrl: ClerkBuildConfig.AuthorizeEndpoint,
                OAuthTokenUrl: ClerkBuildConfig.TokenEndpoint,
                ClientId: ClerkBuildConfig.ClientId,
                "openid profile email offline_access public_metadata");
            var cache = new IdentityCache();
            var stateMachine = new IdentityStateMachine(cache, GardaBex.Identity.SystemClock.Instance);
            _identityHttpClient = new System.Net.Http.HttpClient();
            var oauthClient = new ClerkOAuthClient(clerkSettings, _identityHttpClient, log);
            var identityService = new IdentityService(
                signInFlow: new ClerkSignInFlow(clerkSettings, browserLauncher: null, listenerFactory: null, log),
                oauthClient: oauthClient,
                cache: cache,
                stateMachine: stateMachine,
                clock: GardaBex.Identity.SystemClock.Instance,
                logger: log);
            var refreshScheduler = new RefreshScheduler(
                stateMachine: stateMachine,
                oauthClient: oauthClient,
                cache: cache,
                logger: log,
                clock: GardaBex.Identity.SystemClock.Instance);

            IdentityService = identityService;
            IdentityStateMachine = stateMachine;
            RefreshScheduler = refreshScheduler;

            log.Information("Identity wired: state hydrated as {State}.", stateMachine.Current.GetType().Name);

            // Kick off a startup refresh if the cached record is already SignedIn but the
            // in-memory access token is empty (always true on a fresh launch).
            if (stateMachine.Current is IdentityState.SignedIn && string.IsNullOrEmpty(stateMachine.LatestAccessToken))
            {
                // The refresh is left unawaited so startup does not block on the token round trip.
                // The condition holds only for a cached SignedIn state, because the in-memory
                // token is always empty at launch.
                _ = refreshScheduler.ForceRefreshAsync();
            }

            if (PaddleBuildConfig.IsConfigured)
            {
                var paddleSettings = new PaddleSettings(
                    WorkerUrl: PaddleBuildConfig.WorkerUrl);
                _billingHttpClient = new System.Net.Http.HttpClient();
                var portalLauncher = new PortalLauncher(paddleSettings, _billingHttpClient, browserLauncher: null, log);
                var deviceIdProvider = new DeviceIdProvider(
                    fileSystem: fileSystem,
                    filePath: GardaBex.Persistence.PersistencePaths.DeviceFilePath,
                    logger: log);
                BillingService = new BillingService(
                    stateMachine: stateMachine,
                    portalLauncher: portalLauncher,
                    settings: paddleSettings,
                    httpClient: _billingHttpClient,
                    logger: log,
                    deviceIdProvider: deviceIdProvider);

                EntitlementService = new GardaBex.Core.Entitlement.EntitlementService(
                    stateMachine: stateMachine,
                    billingService: BillingService,
                    clock: GardaBex.Core.SystemClock.Instance,
                    logger: log);

                log.Information(
                    "Billing + entitlement wired against Worker {WorkerUrl}.",
                    PaddleBuildConfig.WorkerUrl);
            }
            else
            {
                log.Information(
                    "Billing skipped: PaddleBuildConfig.IsConfigured={Configured} SubscriptionUiEnabled={UiEnabled}.",
                    PaddleBuildConfig.IsConfigured,
                    true);
            }
        }
        else
        {
            log.Information("Identity skipped: ClerkBuildConfig has placeholder values.");
        }

        var helperExePath = Path.Combine(AppContext.BaseDirectory, "gardabex-hook.exe");
        // The hook helper path is checked before SessionManager receives it.
        StartupChecks.CheckHelperExe(helperExePath, fileSystem, log);

        var gitRunner = new GitProcessRunner(initialSettingsSnapshot, log);
        var gitService = new GitService(gitRunner, log);
        // `git --version` self-check at startup. IsGitAvailable drives the disabled-button state in
        // WorktreeActionSheet.
        bool isGitAvailable;
        try
        {
            var gitResult = await gitRunner.RunAsync(
                AppContext.BaseDirectory,
                new[] { "--version" },
                cancellationToken: CancellationToken.None);
            // Git counts as available only with exit code 0 and stdout beginning with the exact,
            // case-sensitive prefix "git version ". Any other output, or a thrown exception,
            // leaves it unavailable.
            isGitAvailable = gitResult.ExitCode == 0
                && gitResult.StdOut.StartsWith("git version ", StringComparison.Ordinal);
            if (!isGitAvailable)
            {
                log.Warning(
                    "git --version failed: ExitCode={ExitCode} StdErr={StdErr} (resolved path: {Resolved}; setting: {Setting})",
                    gitResult.ExitCode, gitResult.StdErr, gitRunner.ResolvedGitPath, initialSettingsSnapshot.GitExecutablePath);
            }
        }
        catch (Exception gitEx)
        {
            log.Warning(gitEx, "git --version self-check threw; treating git as unavailable");
            isGitAvailable = false;
        }

        var sessionsRoot = PersistencePaths.SessionsRoot;
        var hookSettingsWriter = new HookSettingsWriter(fileSystem, log);
        var hookEventRouter = new HookEventRouter(log);
        var dispatcherAdapter = new DispatcherQueueAdapter(dispatcher);

        var modelPickerProbeService = new BoardModelPickerProbeService(
            ptyFactory: ptyFactory,
            settingsStore: settingsStore,
            clock: clock,
            logger: log,
            dispatcher: dispatcherAdapter);
        ModelPickerProbeService = modelPickerProbeService;
        // The probe service is started without awaiting, so startup continues while it runs.
        _ = modelPickerProbeService.StartAsync(CancellationToken.None);

        SessionManager = new SessionManager(
            ptyFactory: ptyFactory,
            stateStore: stateStore,
            clock: clock,
            logger: log,
            hookSettingsWriter: hookSettingsWriter,
            pipeServerFactory: correlator => new HookChannelServer(correlator, log),
            hookEventRouter: hookEventRouter,
            sessionsRoot: sessionsRoot,
            helperExePath: helperExePath,
            gitService: gitService,
            toastService: null,
            headWatcherFactory: null,
            modelPickerProbe: modelPickerProbeService);
        // Settings.TurnEndMinSeconds is the single user-facing knob for both the Done
        // chime gate and the Done toast. Wires the settings before BoardViewModel
        // constructor runs the startup-restore loop so WorkingStarted events
        // recorded during resume use the configured value rather than the default 30s.
        SessionManager.MinWorkingDurationForTurnEndNotification =
            TimeSpan.FromSeconds(Math.Clamp(initialSettingsSnapshot.TurnEndMinSeconds, 0, 120));
        SessionManager.UnseenMarkerEnabled = initialSettingsSnapshot.ShowUnseenMarker;
        await SessionManager.LoadAsync();
        // The handler runs on whatever thread raises the event. Only the card pulse is marshalled
        // to the UI thread; the notification and sound fan-out run in place.
        SessionManager.SessionFinishNotificationRequested += (_, e) =>
            OnSessionFinishNotificationRequested(e, dispatcher, notificationContainer, soundContainer);

        TerminalViewFactory = new WebView2TerminalViewFactory(
            log, dispatcherAdapter, initialSettingsSnapshot.SubmitWithoutCollapseInverted);
        _shellSessionManager = new ShellSessionManager(ptyFactory, log);

        // Stays null until the dispatcher callback assigns it. Until then the ContextRouter
        // resolver returns null for every session id, so lookups made before construction find no
        // card.
        BoardViewModel? boardVmRef = null;
        // Construct ContextRouter BEFORE BoardViewModel. It resolves cards through
        // boardVmRef, which is set once the view model exists.
        var contextRouter = new ContextRouter(
            clock,
            sessionLookup: id => boardVmRef?.Sessions.FirstOrDefault(c => c.SessionId == id),
            log,
            dispatcherAdapter);

        // RunContinuationsAsynchronously keeps the code after "await uiTcs.Task" from running
        // inline on the UI thread when SetResult is called inside the enqueued lambda. Without it,
        // the rest of BuildAsync's caller would run before the dispatcher callback returns.
        var uiTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        dispatcher.TryEnqueue(() =>
        {
            try
            {
                // Theme service is passed to BoardViewModel for chore dispatch
                // and to MainWindow for event subscription (afterSetTheme).
                BoardViewModel = new BoardViewModel(
                    SessionManager,
                    TerminalViewFactory,
                    dispatcherAdapter,
                    stateStore,
                    log,
                    settings: initialSettingsSnapshot,
                    settingsStore,
                    gitService: gitService,
                    isGitAvailable: isGitAvailable,
                    usageProbeService: usageProbeContainer,
                    contextRouter: contextRouter,
                    toastService: null,
                    recentDirectoriesStore: recentDirectoriesStore,
                    updateService: updateService,
                    identityService: IdentityService,
                    identityStateMachine: IdentityStateMachine,
                    billingService: BillingService,
                    entitlementService: EntitlementService,
                    modelPickerProbe: modelPickerProbeService,
                    themeService: themeServiceImpl,
                    upgradeUrl: IxberixWebConfig.SubscribeUrl,
                    browserLauncher: new DefaultBrowserLauncher(),
                    refreshScheduler: RefreshScheduler,
                    manuallyAddedReposStore: manuallyAddedReposStore,
                    shellSessionManager: _shellSessionManager);
                // Lets the ContextRouter's card lookup see the constructed view model.
                boardVmRef = BoardViewModel;

                // Wire the Ctrl+Shift+Click collapse-on-submit callback onto the
                // single shared WebView2's TerminalViewModel. Must be set
                // here on the UI thread before any session's focus view is opened.
                BoardViewModel.FocusViewModel.TerminalView.CollapseOnSubmit
                    = BoardViewModel.MarkCollapseOnSubmitOnce;

                // Toolbar minimise and slot recall are marshalled onto the UI thread.
                BoardViewModel.FocusViewModel.TerminalView.Minimize
                    = () => dispatcher.TryEnqueue(() => BoardViewModel.MinimizeFocus());

                BoardViewModel.FocusViewModel.TerminalView.RecallSlot
                    = slot => dispatcher.TryEnqueue(() => BoardViewModel.RecallSlot(slot));

                // The toolbar Interrupt button goes straight to the SessionManager.
                BoardViewModel.FocusViewModel.TerminalView.Interrupt = sessionId =>
                {
                    SessionManager.OnUserInterrupt(sessionId);
                };

                // Restart resolves the card from BoardViewModel.Sessions on the dispatcher
                // thread and runs BoardViewModel's restart flow.
                BoardViewModel.FocusViewModel.TerminalView.RestartSession = sessionId =>
                    dispatcher.TryEnqueue(() =>
                    {
                        var card = BoardViewModel.Sessions
                            .FirstOrDefault(s => s.SessionId == sessionId);
                        if (card is not null) BoardViewModel.RestartSessionAsync(card);
                    });

                // Construct the focused-session-scoped usage
                // probe facade. MUST be done on the UI thread (BoardUsageProbeService reads
                // SynchronizationContext.Current at construction).
                var boardUsageProbe = new GardaBex.UI.Usage.BoardUsageProbeService(
                    ptyFactory: ptyFactory,
                    settingsStore: settingsStore,
                    clock: clock,
                    logger: log,
                    dispatcher: dispatcherAdapter);

                // Each usage snapshot ticks the identity refresh scheduler and re-evaluates
                // entitlement, when those services are wired.
                var identityScheduler = RefreshScheduler;
                if (identityScheduler is not null)
                {
                    // The scheduler tick and the entitlement re-evaluation are tied to usage
                    // snapshots. When identity or billing is not wired, these services are null
                    // and no handler is attached.
                    boardUsageProbe.SnapshotChanged += _ =>
                        identityScheduler.TickAsync();
                }

                var entitlement = EntitlementService;
                if (entitlement is not null)
                {
                    boardUsageProbe.SnapshotChanged += _ =>
                        entitlement.Reevaluate();
                }

                // Sound bring-up. The audio device catalog is a read-only IMMDevice
                // view (Core boundary stays clean — it never sees WasapiOut); the
                // coordinator owns the device-bound mixer/service it builds per device.
                var audioCatalog = new GardaBex.Sound.NAudioDeviceCatalog(log);
                _audioDeviceCatalog = audioCatalog;
                AudioDeviceCatalog = audioCatalog;
                var audioNotifications = new GardaBex.Sound.MMNotificationClientAdapter(audioCatalog);
                _audioNotificationAdapter = audioNotifications;
                var coordinator = new GardaBex.Sound.AudioOutputCoordinator(
                    catalog: audioCatalog,
                    container: soundContainer,
                    serviceFactory: deviceId =>
                    {
                        // If building the cue service throws, the mixer is disposed here and the
                        // exception is rethrown. Nothing else holds a reference to the mixer at
                        // that point, so it would otherwise leak its device resources.
                        var mixer = new GardaBex.Sound.WasapiSoundMixer(log, audioCatalog, deviceId);
                        try
                        {
                            return new GardaBex.Sound.WasapiSoundCueService(
                                mixer,
                                activeSkinProvider: () => BoardViewModel?.ActiveSkin,
                                settingsProvider: () => BoardViewModel?.Settings ?? settings,
                                logger: log);
                        }
                        catch
                        {
                            mixer.Dispose();
                            throw;
                        }
                    },
                    notifications: audioNotifications,
                    logger: log);
                AudioCoordinator = coordinator;
                coordinator.BuildFailed += (_, message) =>
                    BoardViewModel?.ShowErrorToast("Sound output", message);
                BoardViewModel.AudioOutput = coordinator;
                // A failure in BringUp or Register is logged and swallowed, so the window is still
                // built. The sound container keeps whatever inner service it had, and the board
                // stays silent.
                try
                {
                    coordinator.BringUp(settings.SoundOutputDeviceId);
                    // Registering for device-change notifications comes after BringUp. If BringUp
                    // throws, the adapter is never registered.
                    audioNotifications.Register();
                }
                catch (Exception audioEx)
                {
                    log.Warning(audioEx,
                        "Sound: audio coordinator bring-up failed; falling back to silent sound service.");
                }

                // Entering the focus view silences that session's pending cues.
                BoardViewModel.FocusViewModel.FocusViewEntered += session =>
                    soundContainer.StopForSession(session);

                // ShutdownAsync is passed in as the window's exit callback.
                MainWindow = new MainWindow(
                    BoardViewModel,
                    ShutdownAsync,
                    settings,
                    () => SessionManager.Sessions,
                    usageProbeContainer,
                    boardUsageProbe,
                    notificationContainer,
                    updateService,
                    themeServiceImpl);

                // Late-bind WindowNative.GetWindowHandle to the freshly-constructed
                // MainWindow. The WM_WTSSESSION_CHANGE hook on
                // SystemEventLogger only starts observing system session-switch
                // notifications (lock / unlock / suspend / resume) at this point;
                // creation lives here rather than CompositionRoot field-init so
                // the logger doesn't capture a stale null HWND.
                try
                {
                    // The window handle exists only after MainWindow is constructed, so this
                    // cannot be created earlier. A failure only disables system-event logging and
                    // does not stop startup.
                    _systemEventLogger = new SystemEventLogger(
                        WindowNative.GetWindowHandle(MainWindow),
                        log);
                }
                catch (Exception sysLogEx)
                {
                    log.Warning(sysLogEx,
                        "Failed to attach SystemEventLogger; lock/unlock/suspend/resume timestamps will be unavailable.");
                }

                // Update auto-check starts on the window's first activation.
                // The handler unsubscribes itself before starting, so a later focus
                // toggle won't start it again.
                TypedEventHandler<object, WindowActivatedEventArgs>? activatedOnce = null;
                // The handler removes itself before starting the auto-check, so StartAutoCheck
                // runs once, on the first activation only. Declaring the variable as null first
                // lets the lambda refer to itself.
                activatedOnce = (_, _) =>
                {
                    MainWindow.Activated -= activatedOnce;
                    UpdateService.StartAutoCheck();
                };
                MainWindow.Activated += activatedOnce;

                // Live-consent path: if settings.json has no value for
                // send_diagnostic_reports AND Sentry is configured, surface the
                // consent dialog on the next Activated tick — same pattern as
                // the updater so MainWindow has registered + first-rendered
                // before the dialog tries to use its XamlRoot.
                if (initialSettingsSnapshot.SendDiagnosticReports is null
                    && SentryBuildConfig.IsConfigured)
                {
                    TypedEventHandler<object, WindowActivatedEventArgs>? consentActivatedOnce = null;
                    // Uses the same one-shot pattern as the updater. The dialog needs
                    // MainWindow.Content and its XamlRoot, which exist only once the window has
                    // been activated.
                    consentActivatedOnce = (_, _) =>
                    {
                        MainWindow.Activated -= consentActivatedOnce;
                        _ = MaybeShowConsentDialogAsync(initialSettingsSnapshot, settingsStore, log);
                    };
                    MainWindow.Activated += consentActivatedOnce;
                }

                // Signals completion only after every UI-thread object is built and wired.
                // BuildAsync's await resumes only after this point.
                uiTcs.SetResult();
            }
            catch (Exception ex)
            {
                uiTcs.SetException(ex);
            }
        });
        // Rethrows any exception captured by SetException, so a failure while building the view
        // model or window surfaces to the caller of BuildAsync instead of being lost on the
        // dispatcher. The result of TryEnqueue is not checked; if the callback is never queued,
        // this await never completes.
        await uiTcs.Task;
    }

    internal static async Task MaybeShowConsentDialogAsync(
        Settings initialSettings,
        ISettingsStore settingsStore,
        ILogger logger)
    {
        // Nothing to ask once a choice is recorded.
        if (initialSettings.SendDiagnosticReports is not null)
        {
            return;
        }

        // Sentry not configured in this build: nothing to opt into.
        if (!SentryBuildConfig.IsConfigured)
        {
            return;
        }
        // Without a FrameworkElement as window content there is no XamlRoot for the dialog, so
        // this returns silently and consent stays unset.
        if (MainWindow?.Content is not Microsoft.UI.Xaml.FrameworkElement rootElement)
        {
            return;
        }

        var dialog = new GardaBex.UI.Diagnostics.DiagnosticConsentDialog
        {
            XamlRoot = rootElement.XamlRoot,
            RequestedTheme = rootElement.ActualTheme,
        };

        Microsoft.UI.Xaml.Controls.ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            logger.Warning(ex,
                "Diagnostic consent dialog failed to show; consent remains null.");
            // If the dialog fails to show, nothing is saved, so the question comes back on the
            // next launch.
            return;
        }

        var optedIn = GardaBex.UI.Diagnostics.DiagnosticConsentDialogViewModel.MapResult(result);

        Settings updated;
        try
        {
            updated = await settingsStore.UpdateAsync(
                s => s with { SendDiagnosticReports = optedIn });
        }
        catch (Exception ex)
        {
            logger.Warning(ex,
                "Failed to persist diagnostic consent ({Choice}); dialog will reappear on next launch.",
                optedIn ? "opt-in" : "opt-out");
            // The save failed, so the view model is not refreshed and Sentry is not started. The
            // stored value remains null.
            return;
        }

        // Refresh the view model's settings so Settings → Updates → Diagnostics
        // shows the user's choice without requiring an app restart.
        try
        {
            var boardVm = BoardViewModel;
            if (boardVm is not null)
            {
                await boardVm.RefreshSettingsFromDiskAsync();
            }
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "BoardViewModel settings refresh after consent failed.");
        }

        // If the user opted in and Sentry isn't running yet, init it now —
        // otherwise the chosen value only takes effect on next launch.
        if (optedIn && !Sentry.SentrySdk.IsEnabled)
        {
            GardaBex.App.Diagnostics.SentryBootstrap.Initialize(updated);
            logger.Information("Sentry initialized after in-session consent.");
        }
    }

    private static void OnSessionFinishNotificationRequested(
        SessionFinishNotificationRequestedEventArgs e,
        DispatcherQueue dispatcher,
        INotificationService notifications,
        ISoundCueService sounds)
    {
        // Entitlement capabilities decide what the fan-out may do; without an
        // entitlement service everything is allowed.
        var capabilities = EntitlementService?.Capabilities ?? GardaBex.Core.Entitlement.Capabilities.Full;

        // One source of truth: notification (toast + titlebar count) and the matching
        // chime are fanned out together.
        GardaBex.Sound.SessionFinishFanOut.Fan(
            notifications, sounds, e.Session, e.Kind, capabilities, Logger);

        // The card is looked up by session id on the UI thread. If the session has no card, or the
        // view model does not exist yet, the pulse is skipped.
        dispatcher.TryEnqueue(() =>
        {
            var card = BoardViewModel?.Sessions.FirstOrDefault(s => s.SessionId == e.Session.Id);
            card?.RaisePulseFinish();
        });
    }

    internal static async Task ShutdownAsync()
    {
        // Drop the background device-change adapter before the device table
        // disposes so no late WASAPI device-state callback can reach a disposed
        // catalog, then quiesce the output coordinator. Both run OUTSIDE the
        // shutdown grace window below, whose 10 s budget belongs to session teardown.
        try
        {
            // The notification adapter is disposed before the catalog, so no late device callback
            // reaches a disposed catalog. This runs outside the 10-second session budget.
            _audioNotificationAdapter?.Dispose();
            AudioCoordinator?.Quiesce();
        }
        catch (Exception quiesceEx)
        {
            Logger?.Warning(quiesceEx, "Audio: quiescing the output coordinator during shutdown threw.");
        }

        // Swapping in the null sound service makes any in-flight chime / turn-end /
        // needs-input call go silent. Done synchronously so the sounds stop even
        // if the async session teardown below gets pre-empted mid-await.
        SoundContainer?.SetInner(new NullSoundCueService());

        // Stop live sessions within a 10-second grace window, then persist the board layout.
        if (SessionManager is not null && BoardViewModel is not null)
        {
            // One 10-second budget is shared by all sessions, and each stop also gets its own
            // 5-second limit. When the shared budget runs out, the remaining stops and the layout
            // save are abandoned together. Disposal still follows.
            using var shutdownCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                foreach (var session in SessionManager.Sessions)
                {
                    // Sessions already Stopped or Errored are skipped, so only live ones spend the
                    // budget.
                    if (session.Status != SessionStatus.Stopped
                        && session.Status != SessionStatus.Errored)
                    {
                        await SessionManager.StopAsync(session.Id, TimeSpan.FromSeconds(5), shutdownCts.Token);
                    }
                }

                // The layout is persisted only after the stops, and only if the grace window was
                // not exceeded first.
                await BoardViewModel.PersistLayoutCommand.ExecuteAsync(null);
            }
            catch (OperationCanceledException)
            {
                Logger?.Warning("Shutdown grace period exceeded; forcing exit");
            }
        }

        if (SessionManager is not null)
        {
            // Runs whether or not the grace window was exceeded, so sessions that were never
            // stopped are still released here.
            await SessionManager.DisposeAsync();
        }

        // Dispose the shell-session manager AFTER SessionManager.DisposeAsync
        // (so agent sessions are already stopped) and PersistLayoutCommand.
        if (_shellSessionManager is not null)
        {
            try
            {
                // Shell sessions are disposed after agent sessions and after the layout save. A
                // failure is logged so the rest of shutdown still runs.
                await _shellSessionManager.DisposeAsync();
            }
            catch (Exception shellEx)
            {
                Logger?.Warning(shellEx, "Shell session manager DisposeAsync threw during shutdown.");
            }
        }

        // Usage probe stop runs after SessionManager.DisposeAsync, with its own
        // 5-second grace period.
        if (_usageProbeContainer is not null)
        {
            // This gives the usage probe a separate 5-second budget, independent of the session
            // window that has already ended.
            using var probeStopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                await _usageProbeContainer.StopAsync(probeStopCts.Token);
            }
            catch (OperationCanceledException)
            {
                Logger?.Warning("Usage probe did not stop within the 5-second grace period.");
            }
            catch (Exception probeEx)
            {
                Logger?.Warning(probeEx, "Usage probe StopAsync threw during shutdown.");
            }
        }

        // Stop the background update timer/subscriber before flushing logs so a
        // trailing poll callback can't fire on a disposed Serilog logger.
        try
        {
            // The update timer must stop before Serilog is flushed at the end, so no poll callback
            // logs to a closed logger.
            UpdateService?.StopAutoCheck();
        }
        catch (Exception updateEx)
        {
            Logger?.Warning(updateEx, "Update service StopAutoCheck threw during shutdown.");
        }

        // Dispose the shared single-WebView2 TerminalViewFactory — disposes the WebView.
        // Done after the sessions have flushed their final output.
        TerminalViewFactory?.Dispose();

        // Theme service Dispose — drops its system theme-change subscription.
        _themeServiceImpl?.Dispose();

        // Sound teardown. The coordinator owns the live mixer; the catalog is the
        // read-only IMMDevice table.
        try
        {
            // The coordinator owns the per-device mixer and is disposed before the catalog it
            // reads from.
            AudioCoordinator?.Dispose();
            _audioDeviceCatalog?.Dispose();
        }
        catch (Exception audioEx)
        {
            Logger?.Warning(audioEx, "Audio: output coordinator / catalog Dispose threw during shutdown.");
        }

        // Entitlement service may hold an IdentityStateMachine subscription; release it.
        try
        {
            (EntitlementService as IDisposable)?.Dispose();
        }
        catch (Exception entitlementDisposeEx)
        {
            Logger?.Warning(entitlementDisposeEx, "Entitlement service Dispose threw during shutdown.");
        }

        // Identity + billing HttpClients. Dispose after SessionManager + the
        // auto-check timer have stopped.
        _identityHttpClient?.Dispose();
        _billingHttpClient?.Dispose();

        _systemEventLogger?.Dispose();
        // Clearing the field makes a second shutdown call skip this dispose.
        _systemEventLogger = null;

        Logger?.Information("GardaBex shutdown complete");
        // Flushing and closing the logger comes last among logging steps; anything logged after
        // this point is lost. Sentry shuts down after the flush.
        Serilog.Log.CloseAndFlush();
        SentryBootstrap.Shutdown();
    }
}
