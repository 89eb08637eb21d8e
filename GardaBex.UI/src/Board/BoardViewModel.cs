using System.Collections.ObjectModel;
using GardaBex.Core;
using GardaBex.Core.Entitlement;
using GardaBex.Core.Events;
using GardaBex.Core.Notifications;
using GardaBex.Core.Updates;
using GardaBex.Core.Usage;
using GardaBex.Git;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using GardaBex.UI.ChangeView;
using GardaBex.UI.Controls;
using GardaBex.UI.Focus;
using GardaBex.UI.Terminal;
using GardaBex.UI.Toasts;
using GardaBex.UI.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace GardaBex.UI.Board;

/// <summary>
/// The ViewModel behind <see cref="BoardPage"/>. Wires the per-session
/// <see cref="SessionCardViewModel"/> list (kept in sync with the
/// <see cref="SessionManager"/>) to XAML bindings, and orchestrates the
/// spawn / remove flows.
/// </summary>
public sealed partial class BoardViewModel : ObservableObject, IDisposable
{
    private readonly SessionManager _sessionManager;
    private readonly IDispatcher _dispatcher;
    private readonly IStateStore _stateStore;
    private readonly ILogger _logger;
    private readonly ISettingsStore? _settingsStore;
    private readonly IGitService? _gitService;
    private readonly IRecentDirectoriesStore? _recentDirectoriesStore;
    private readonly IManuallyAddedReposStore? _manuallyAddedReposStore;
    private readonly GardaBex.Core.Worktrees.RepoDiscoveryService? _repoDiscovery;
    private readonly IUsageProbeService? _usageProbeService;
    private readonly bool _isGitAvailable;
    private Settings _settings;
    private IToastService? _toastService;
    private readonly IUpdateService? _updateService;
    private readonly GardaBex.Identity.IdentityService? _identityService;
    private readonly GardaBex.Identity.IdentityStateMachine? _identityStateMachine;
    private readonly GardaBex.Billing.IBillingService? _billingService;
    private readonly GardaBex.Core.Entitlement.IEntitlementService? _entitlementService;
    private readonly GardaBex.Core.ModelPicker.IModelPickerProbeService? _modelPickerProbe;
    private readonly string _upgradeUrl;
    private readonly GardaBex.Identity.IBrowserLauncher _browserLauncher;
    private readonly GardaBex.Identity.RefreshScheduler? _refreshScheduler;
    private WhatsNewButtonViewModel? _whatsNewButton;

    [ObservableProperty]
    private WhatsNewPageViewModel? _whatsNewPageViewModel;

    public GardaBex.Identity.IdentityService? IdentityService => _identityService;
    public GardaBex.Identity.IdentityStateMachine? IdentityStateMachine => _identityStateMachine;
    public GardaBex.Billing.IBillingService? BillingService => _billingService;
    public GardaBex.Core.Entitlement.IEntitlementService? EntitlementService => _entitlementService;

    /// <summary>
    /// Capability snapshot bound by the plan upsell gates. Falls back to
    /// <see cref="GardaBex.Core.Entitlement.Capabilities.Full"/> when no
    /// service was injected (tests, design data) so the UI reads as unlocked.
    /// </summary>
    public GardaBex.Core.Entitlement.Capabilities Capabilities =>
        _entitlementService?.Capabilities
        ?? GardaBex.Core.Entitlement.Capabilities.Full;

    /// <summary>
    /// Shows the upsell dialog for the given gated reason, hosted on the
    /// board window.
    /// </summary>
    public System.Threading.Tasks.Task ShowUpsellAsync(GardaBex.UI.Upsell.UpsellReason reason) =>
        GardaBex.UI.Upsell.UpsellPrompt.ShowAsync(_xamlRoot, reason, _upgradeUrl, _browserLauncher);

    /// <summary>
    /// True when a cosmetic edit to <paramref name="field"/> must be gated
    /// because the personalization capability is locked.
    /// </summary>
    private bool CosmeticEditGated(PersonalizationField field)
        => PersonalizationPolicy.RequiresUpgrade(field, Capabilities.PersonalizationUnlocked);

    /// <summary>
    /// True when <c>MaxActiveSessions</c> leaves room for one more active
    /// session, excluding the one being restarted so a restart does not count
    /// against itself.
    /// </summary>
    private bool CanStartSession(System.Guid? excludingSessionId = null)
    {
        // Counts active sessions according to SessionCapPolicy. With a cap of 1 and one running
        // session, CanStart(1, 1) decides whether a second may start.
        var active = 0;
        foreach (var s in _sessionManager.Sessions)
        {
            // Skipping the restarted session lets a single crashed session restart under a cap of
            // 1. Without the exclusion it would count against itself.
            if (excludingSessionId.HasValue && s.Id == excludingSessionId.Value) continue;
            if (SessionCapPolicy.IsActive(s.Status)) active++;
        }
        return SessionCapPolicy.CanStart(active, Capabilities.MaxActiveSessions);
    }

    /// <summary>The "Unlock more" destination.</summary>
    public string UpgradeUrl => _upgradeUrl;

    /// <summary>The injectable browser seam.</summary>
    public GardaBex.Identity.IBrowserLauncher BrowserLauncher => _browserLauncher;

    /// <summary>The identity refresh scheduler, if one was injected.</summary>
    public GardaBex.Identity.RefreshScheduler? RefreshScheduler => _refreshScheduler;

    /// <summary>
    /// Read-only accessor for the update service. Null when the service is
    /// not wired (tests, design-time).
    /// </summary>
    public IUpdateService? UpdateService => _updateService;

    /// <summary>
    /// ViewModel for the "What's new" toolbar button. Constructed by
    /// <see cref="WireWhatsNewButton"/> once the update service is wired.
    /// </summary>
    public WhatsNewButtonViewModel? WhatsNewButton => _whatsNewButton;

    /// <summary>
    /// Callback the host window wires so the release-notes page can apply
    /// the staged update and relaunch the app.
    /// </summary>
    public Action? RequestRestartForUpdate { get; set; }

    /// <summary>
    /// The HWND of the board host window, set via <see cref="SetOwnerHwnd"/>.
    /// </summary>
    public nint OwnerHwnd => _ownerHwnd;

    /// <summary>The dispatcher the board was constructed with.</summary>
    public IDispatcher Dispatcher => _dispatcher;

    private nint _ownerHwnd;
    private Microsoft.UI.Xaml.XamlRoot? _xamlRoot;
    private GardaBex.Skins.SkinCatalog? _skinCatalog;
    /// <summary>
    /// Upper bound on SkinRuntimeFailures. Older entries are dropped past 32.
    /// </summary>
    private const int MaxSkinRuntimeFailures = 32;

    /// <summary>
    /// Lazily-loaded skin catalog. The first read scans
    /// <c>&lt;BaseDirectory&gt;\Skins</c> and the user skins folder.
    /// </summary>
    public GardaBex.Skins.SkinCatalog SkinCatalog
    {
        get
        {
            // The catalog is built on first read and not per access. Once built, only Refresh
            // (called from OnEntitlementChanged) rescans the folders.
            if (_skinCatalog is null)
            {
                var bundledDir = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Skins");
                // The current theme foreground is passed as the overlay-color
                // default; a failure falls back to the catalog's built-in default.
                string? defaultForeground = null;
                try
                {
                    // The catalog is built before any theme service may exist. Dark is then used
                    // as the theme the default foreground is read from.
                    defaultForeground = SkinThemeProvider
                        .BuildCurrent(ThemeService?.Current
                            ?? GardaBex.Core.Theming.ResolvedTheme.Dark)
                        .Foreground;
                }
                catch (System.Exception ex)
                {
                    _logger.Debug(ex, "BoardViewModel: could not resolve overlay-color default from theme");
                }
                // User skins load only while the UserSkinsLoad capability is on;
                // the check runs at each Refresh().
                _skinCatalog = new GardaBex.Skins.SkinCatalog(
                    bundledDir,
                    GardaBex.Persistence.PersistencePaths.UserSkinsFolderPath,
                    _logger,
                    defaultForeground,
                    () => Capabilities.UserSkinsLoad);
                // The first Refresh runs here, so FindById works on the first read of the property
                // without any separate load step.
                _skinCatalog.Refresh();
            }
            return _skinCatalog;
        }
    }

    /// <summary>
    /// Test-only hook: replace the lazily-constructed skin catalog.
    /// </summary>
    internal void SetSkinCatalogForTesting(GardaBex.Skins.SkinCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _skinCatalog = catalog;
    }

    /// <summary>
    /// Records a skin runtime failure in the shared board buffer.
    /// </summary>
    public void RecordSkinRuntimeFailure(string skinId, string kind, string message)
    {
        ArgumentNullException.ThrowIfNull(skinId);
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(message);

        var failure = new GardaBex.Skins.SkinRuntimeFailure(skinId, System.DateTimeOffset.Now, kind, message);
        // The newest failure goes first. Trimming from the end keeps the 32 most recent entries,
        // so a 33rd insert drops the oldest.
        SkinRuntimeFailures.Insert(0, failure);
        while (SkinRuntimeFailures.Count > MaxSkinRuntimeFailures)
        {
            SkinRuntimeFailures.RemoveAt(SkinRuntimeFailures.Count - 1);
        }

        _logger.Warning("Skin runtime failure: skin={SkinId} kind={Kind} message={Message}", skinId, kind, message);
    }

    /// <summary>
    /// Convenience wrapper around <see cref="ApplySkinAsync"/> with the
    /// catalog's <c>default</c> skin id.
    /// </summary>
    public Task ResetToDefaultSkinAsync() => ApplySkinAsync("default");

    /// <summary>
    /// Switches the active skin to <paramref name="skinId"/>: swaps
    /// <see cref="ActiveSkinSize"/> to the manifest's content size, persists
    /// the new id to <see cref="Settings.ActiveSkinId"/>, and broadcasts the
    /// skin's resolved tweaks.
    /// </summary>
    /// <remarks>
    /// If <paramref name="skinId"/> cannot be resolved, <c>default</c> is used;
    /// if that is also missing the method logs and bails.
    /// </remarks>
    public async Task ApplySkinAsync(string skinId)
    {
        ArgumentNullException.ThrowIfNull(skinId);

        var catalog = SkinCatalog;
        var skin = catalog.FindById(skinId);
        if (skin is null)
        {
            _logger.Information(
                "ApplySkin: id \"{Id}\" not found; substituting \"default\".",
                skinId);
            skin = catalog.FindById("default");
            skinId = "default";
        }

        // The UI-bound properties are set on the dispatcher before the settings write. The
        // persisted skin id therefore trails the visible one, and a failed settings write leaves
        // the UI switched but the setting unchanged.
        await RunOnDispatcherAsync(() =>
        {
            if (skin is null)
            {
                _logger.Warning("ApplySkin: no \"default\" skin loaded; cards will not render.");
                return;
            }

            ActiveSkinSize = new Windows.Foundation.Size(
                (float)skin.Manifest.Size.Width,
                (float)skin.Manifest.Size.Height);

            // A skin switch clears the live values; the new skin's resolved
            // set is applied below.
            CurrentResolvedTweaks = null;

            SettingsActiveSkinId = skinId;
        }).ConfigureAwait(false);

        // The write is skipped when the cached id already matches, which avoids a disk write when
        // the same skin is re-applied, for example after an entitlement change.
        if (_settingsStore is not null && _settings.ActiveSkinId != skinId)
        {
            _settings = await _settingsStore
                .UpdateAsync(s => s with { ActiveSkinId = skinId })
                .ConfigureAwait(false);
        }

        // The settings write above still ran for the substituted "default" id even though no skin
        // resolved. Only the tweak resolution is skipped here.
        if (skin is null) return;

        var store = TweakStore;
        // With personalization locked, stored overrides are not read and
        // every card renders its manifest defaults.
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> overrides =
            store is not null && Capabilities.PersonalizationUnlocked
                ? await store.GetOverridesAsync(skin.Manifest.Id).ConfigureAwait(false)
                : new Dictionary<string, System.Text.Json.JsonElement>();
        var resolved = GardaBex.Skins.TweakResolver.Resolve(skin.Manifest, overrides);

        // The captured copy is non-null at this point. The lambda below reads the manifest id from
        // it after the null checks above.
        var appliedSkin = skin;
        _dispatcher.TryEnqueue(() =>
        {
            // Assign before raising the broadcast so subscribers read the new set.
            CurrentResolvedTweaks = resolved;
            // An empty resolved set raises no broadcast. Subscribers then see only the cleared
            // CurrentResolvedTweaks.
            if (resolved.Count > 0)
            {
                // Ordinal comparison matches the single-key maps built in SetTweakOverrideAsync
                // and RemoveTweakOverrideAsync. All broadcasts therefore use the same key
                // semantics.
                var builder = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<string, System.Text.Json.JsonElement>(StringComparer.Ordinal);
                foreach (var entry in resolved.Entries)
                {
                    builder[entry.Key] = entry.Value;
                }
                TweakEditsBroadcast?.Invoke(this, new TweakEditsEventArgs(appliedSkin.Manifest.Id, builder.ToImmutable()));
            }
        });
    }

    private Task RunOnDispatcherAsync(Action action)
    {
        // Already on the UI thread, the action runs synchronously, and any exception propagates
        // straight to the caller instead of through the task.
        if (_dispatcher.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the UI
        // thread inside the enqueued callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the dispatcher refuses the work item (TryEnqueue returns false), the task completes
        // successfully without running the action. Callers cannot tell a skipped action from a
        // completed one.
        if (!_dispatcher.TryEnqueue(() =>
        {
            try
            {
                action();
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }))
        {
            tcs.TrySetResult();
        }

        return tcs.Task;
    }
    /// <summary>
    /// Built lazily from the settings store on first read of TweakStore, unless a test replaced it.
    /// </summary>
    private ITweakStore? _tweakStore;

    /// <summary>
    /// The per-skin tweak store. Wraps the settings store by default; tests
    /// may inject one via <see cref="SetTweakStoreForTesting"/>. Null when
    /// settings persistence is unavailable.
    /// </summary>
    public ITweakStore? TweakStore
    {
        get
        {
            if (_tweakStore is not null)
            {
                return _tweakStore;
            }

            if (_settingsStore is null)
            {
                return null;
            }

            _tweakStore = new GardaBex.Persistence.SettingsTweakStore(_settingsStore);
            return _tweakStore;
        }
    }

    internal void SetTweakStoreForTesting(ITweakStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _tweakStore = store;
    }

    /// <summary>
    /// Snapshot of the resolved per-skin tweaks for the active skin. Set
    /// before each broadcast to views.
    /// </summary>
    public GardaBex.Skins.ResolvedTweaks? CurrentResolvedTweaks { get; private set; }

    /// <summary>
    /// Refreshes the <see cref="_settings"/> cache from the store after a
    /// write that did not go through this ViewModel, so later in-memory
    /// writes do not clobber it. No-op when the store is unavailable.
    /// </summary>
    private async Task ReloadSettingsCacheAsync()
    {
        if (_settingsStore is null)
        {
            return;
        }
        _settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Fires on every resolved-tweak change with the active skin's id and the
    /// changed values. Raised on the dispatcher thread.
    /// </summary>
    public event EventHandler<TweakEditsEventArgs>? TweakEditsBroadcast;

    /// <summary>
    /// Persists a tweak value, reloads the settings cache, and - when the
    /// edited skin is the active one - re-resolves and broadcasts the edited
    /// key. No-op when the store is unavailable.
    /// </summary>
    public async Task SetTweakOverrideAsync(string skinId, string key, System.Text.Json.JsonElement value)
    {
        ArgumentException.ThrowIfNullOrEmpty(skinId);
        ArgumentException.ThrowIfNullOrEmpty(key);
        var store = TweakStore;
        if (store is null)
        {
            return;
        }

        await store.SetOverrideAsync(skinId, key, value).ConfigureAwait(false);
        // The tweak store writes through the settings store behind this ViewModel's back.
        // Reloading here stops a later `_settings with { ... }` update from writing back the stale
        // tweak map.
        await ReloadSettingsCacheAsync().ConfigureAwait(false);

        var active = ActiveSkin;
        // Skin ids are matched case-insensitively here. An edit to "Default" while "default" is
        // active is therefore broadcast.
        if (active is null || !string.Equals(active.Manifest.Id, skinId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var overrides = await store.GetOverridesAsync(skinId).ConfigureAwait(false);
        var resolved = GardaBex.Skins.TweakResolver.Resolve(active.Manifest, overrides);
        // Only the edited key is broadcast, with the caller's value and not the resolved one.
        // Subscribers get a one-entry map, while CurrentResolvedTweaks holds the full set.
        var broadcastValue = value;
        _dispatcher.TryEnqueue(() =>
        {
            CurrentResolvedTweaks = resolved;
            var map = System.Collections.Immutable.ImmutableDictionary.CreateRange(
                StringComparer.Ordinal,
                new[] { new KeyValuePair<string, System.Text.Json.JsonElement>(key, broadcastValue) });
            TweakEditsBroadcast?.Invoke(this, new TweakEditsEventArgs(skinId, map));
        });
    }

    /// <summary>
    /// Removes one tweak's override (falling back to the manifest default),
    /// reloads the settings cache, and - for the active skin - broadcasts the
    /// key's resolved value. No-op when the store is unavailable.
    /// </summary>
    public async Task RemoveTweakOverrideAsync(string skinId, string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(skinId);
        ArgumentException.ThrowIfNullOrEmpty(key);
        var store = TweakStore;
        if (store is null)
        {
            return;
        }

        await store.RemoveOverrideAsync(skinId, key).ConfigureAwait(false);
        await ReloadSettingsCacheAsync().ConfigureAwait(false);

        var active = ActiveSkin;
        if (active is null || !string.Equals(active.Manifest.Id, skinId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var overrides = await store.GetOverridesAsync(skinId).ConfigureAwait(false);
        var resolved = GardaBex.Skins.TweakResolver.Resolve(active.Manifest, overrides);
        _dispatcher.TryEnqueue(() =>
        {
            CurrentResolvedTweaks = resolved;
            // The override fell back, so this yields the manifest default.
            if (resolved.TryGetValue(key, out var v))
            {
                var map = System.Collections.Immutable.ImmutableDictionary.CreateRange(
                    StringComparer.Ordinal,
                    new[] { new KeyValuePair<string, System.Text.Json.JsonElement>(key, v) });
                TweakEditsBroadcast?.Invoke(this, new TweakEditsEventArgs(skinId, map));
            }
        });
    }

    /// <summary>
    /// Resets all of a skin's tweak overrides to their manifest defaults,
    /// reloads the settings cache, and - for the active skin - broadcasts the
    /// whole resolved set. No-op when the store is unavailable.
    /// </summary>
    public async Task ResetSkinTweaksAsync(string skinId)
    {
        ArgumentException.ThrowIfNullOrEmpty(skinId);
        var store = TweakStore;
        if (store is null)
        {
            return;
        }

        await store.ResetSkinAsync(skinId).ConfigureAwait(false);
        await ReloadSettingsCacheAsync().ConfigureAwait(false);

        var active = ActiveSkin;
        if (active is null || !string.Equals(active.Manifest.Id, skinId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var overrides = await store.GetOverridesAsync(skinId).ConfigureAwait(false);
        var resolved = GardaBex.Skins.TweakResolver.Resolve(active.Manifest, overrides);
        _dispatcher.TryEnqueue(() =>
        {
            CurrentResolvedTweaks = resolved;
            // After a reset, an empty resolved set means the manifest declares no tweaks, so there
            // is nothing to push.
            if (resolved.Count == 0)
            {
                return;
            }
            // A full reset rewrites every key - push the whole set as one
            // dictionary rather than one event per key.
            var builder = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<string, System.Text.Json.JsonElement>(StringComparer.Ordinal);
            foreach (var entry in resolved.Entries)
            {
                builder[entry.Key] = entry.Value;
            }
            TweakEditsBroadcast?.Invoke(this, new TweakEditsEventArgs(skinId, builder.ToImmutable()));
        });
    }

    /// <summary>
    /// Returns the <see cref="GardaBex.Skins.LoadedSkin"/> for the
    /// currently active skin id, falling back to the catalog default.
    /// </summary>
    public GardaBex.Skins.LoadedSkin ActiveSkin
    {
        get
        {
            var id = SettingsActiveSkinId;
            // A missing or unloaded id falls back to the catalog default, so this getter does not
            // return null for a missing id.
            return SkinCatalog.FindById(id) ?? SkinCatalog.Default;
        }
    }

    /// <summary>
    /// The skin id a session's terminal renders with: its per-session
    /// override or, absent one, the settings-active skin.
    /// </summary>
    public string EffectiveSkinId(SessionCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // A null per-session SkinId means the card follows the board-wide skin, and so changes
        // when ApplySkinAsync changes SettingsActiveSkinId.
        return card.SkinId ?? SettingsActiveSkinId;
    }

    /// <summary>
    /// The resolved <see cref="GardaBex.Skins.LoadedSkin"/> a session's
    /// terminal renders with; missing ids fall back to the catalog default.
    /// </summary>
    public GardaBex.Skins.LoadedSkin EffectiveSkin(SessionCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        var id = EffectiveSkinId(card);
        return SkinCatalog.FindById(id) ?? SkinCatalog.Default;
    }

    public ObservableCollection<GardaBex.Skins.SkinRuntimeFailure> SkinRuntimeFailures { get; } = [];
    public ObservableCollection<SessionCardViewModel> Sessions { get; } = [];

    /// <summary>True when the Sessions collection is empty. Raised via the
    /// Sessions.CollectionChanged subscription.</summary>
    public bool HasNoSessions => Sessions.Count == 0;

    private int _liveSessionCount;

    /// <summary>
    /// Number of sessions not in <see cref="SessionStatus.Errored"/> or
    /// <see cref="SessionStatus.Stopped"/>.
    /// </summary>
    public int LiveSessionCount
    {
        get => _liveSessionCount;
        private set => SetProperty(ref _liveSessionCount, value);
    }

    /// <summary>Recomputes <see cref="LiveSessionCount"/> from the Sessions collection.</summary>
    private void RecomputeLiveSessionCount()
    {
        var live = 0;
        foreach (var s in Sessions)
        {
            if (s.Status != SessionStatus.Errored && s.Status != SessionStatus.Stopped)
                live++;
        }
        LiveSessionCount = live;
    }

    /// <summary>
    /// The cached settings snapshot.
    /// </summary>
    public Settings Settings => _settings;

    /// <summary>
    /// Re-reads settings from the store and updates the cached
    /// <see cref="Settings"/> snapshot.
    /// </summary>
    public async Task RefreshSettingsFromDiskAsync()
    {
        if (_settingsStore is null) return;
        _settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
    }

    private async Task PersistShellCommandsAsync(IReadOnlyList<GardaBex.Persistence.Models.SavedShellCommand> commands)
    {
        if (_settingsStore is null)
        {
            return;
        }

        _settings = await _settingsStore.UpdateAsync(s => s with { ShellCommands = commands }).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared theming service injected from the composition root.
    /// </summary>
    public GardaBex.Core.Theming.IThemeService? ThemeService { get; }

    /// <summary>
    /// Focused-session state and the live terminal view hosted in the focus surface.
    /// </summary>
    public GardaBex.UI.Focus.FocusViewModel FocusViewModel { get; }

    /// <summary>
    /// Session ids whose submit should also close focus on the next
    /// Working transition (one-shot).
    /// </summary>
    private readonly HashSet<Guid> _collapseOnSubmitOnce = new();

    [ObservableProperty]
    private Windows.Foundation.Size _activeSkinSize = new(288, 192);
    [ObservableProperty]
    private SessionCardViewModel? _selectedSession;
    /// <summary>
    /// Setting this runs OnFocusedSessionChanged, which updates the manager, the seen flag and the
    /// selection.
    /// </summary>
    [ObservableProperty]
    private Session? _focusedSession;
    [ObservableProperty]
    private SessionCardViewModel? _hoveredSession;

    /// <summary>
    /// Largest context-token total reported by any card, starting at 200,000.
    /// </summary>
    public long AnthropicMaxTokens { get; private set; } = 200_000;
    [ObservableProperty] private string _settingsActiveSkinId = "default";
    [ObservableProperty] private QuotaMeterViewModel _sessionMeter = new()
    {
        TrailingText = "—",
        Subtitle = "Resets: unknown",
        IsStale = true,
        IsLoading = true
    };

    [ObservableProperty] private QuotaMeterViewModel _weekMeter = new()
    {
        TrailingText = "—",
        Subtitle = "Resets: unknown",
        IsStale = true,
        IsLoading = true
    };

    [ObservableProperty] private bool _hasEverHadUsageSnapshot;
    private bool _reorderInFlight;
    private IReadOnlyList<Guid>? _pendingReorderIds;

    public BoardViewModel(
        SessionManager sessionManager,
        ITerminalViewFactory terminalViewFactory,
        IDispatcher dispatcher,
        IStateStore stateStore,
        ILogger logger,
        Settings? settings = null,
        ISettingsStore? settingsStore = null,
        IGitService? gitService = null,
        bool isGitAvailable = false,
        IUsageProbeService? usageProbeService = null,
        GardaBex.UI.Terminal.IContextRouter? contextRouter = null,
        IToastService? toastService = null,
        IRecentDirectoriesStore? recentDirectoriesStore = null,
        IUpdateService? updateService = null,
        GardaBex.Identity.IdentityService? identityService = null,
        GardaBex.Identity.IdentityStateMachine? identityStateMachine = null,
        GardaBex.Billing.IBillingService? billingService = null,
        GardaBex.Core.Entitlement.IEntitlementService? entitlementService = null,
        GardaBex.Core.ModelPicker.IModelPickerProbeService? modelPickerProbe = null,
        GardaBex.Core.Theming.IThemeService? themeService = null,
        string? upgradeUrl = null,
        GardaBex.Identity.IBrowserLauncher? browserLauncher = null,
        GardaBex.Identity.RefreshScheduler? refreshScheduler = null,
        IManuallyAddedReposStore? manuallyAddedReposStore = null,
        GardaBex.Core.Shell.IShellSessionManager? shellSessionManager = null)
    {
        ArgumentNullException.ThrowIfNull(sessionManager);
        ArgumentNullException.ThrowIfNull(terminalViewFactory);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(stateStore);
        ArgumentNullException.ThrowIfNull(logger);

        _sessionManager = sessionManager;
        _dispatcher = dispatcher;
        _stateStore = stateStore;
        _logger = logger;
        _settingsStore = settingsStore;
        _gitService = gitService;
        _recentDirectoriesStore = recentDirectoriesStore;
        _manuallyAddedReposStore = manuallyAddedReposStore;
        // Repo discovery exists only when both git and the manually-added store are wired. The
        // worktree manager and auto-clear need both.
        if (gitService is not null && manuallyAddedReposStore is not null)
        {
            _repoDiscovery = new GardaBex.Core.Worktrees.RepoDiscoveryService(gitService, manuallyAddedReposStore, logger);
        }
        _usageProbeService = usageProbeService;
        _isGitAvailable = isGitAvailable;
        _settings = settings ?? Settings.Default;
        // Seed the observable skin id from persisted settings once at construction.
        _settingsActiveSkinId = _settings.ActiveSkinId;
        _toastService = toastService;
        _updateService = updateService;
        _identityService = identityService;
        _identityStateMachine = identityStateMachine;
        _billingService = billingService;
        _entitlementService = entitlementService;
        _modelPickerProbe = modelPickerProbe;
        // A blank or missing upgrade URL falls back to the built-in address.
        _upgradeUrl = string.IsNullOrWhiteSpace(upgradeUrl)
            ? "https://upgrade.example"
            : upgradeUrl;
        _browserLauncher = browserLauncher ?? new GardaBex.Identity.DefaultBrowserLauncher();
        _refreshScheduler = refreshScheduler;
        ThemeService = themeService;
        var changes = _gitService is null
            ? null
            : new ChangesViewModel(
                _gitService,
                new GardaBex.Persistence.DefaultFileSystem(),
                GardaBex.Persistence.PersistencePaths.SessionsRoot,
                () => _settings.CommentIntro,
                _dispatcher,
                logger);
        FocusViewModel = new FocusViewModel(
            terminalViewFactory,
            dispatcher,
            logger,
            () => _dispatcher.TryEnqueue(CloseFocus),
            async () =>
            {
                // The focused id is captured before the await. Focus can close while the restart
                // runs, and the lookup afterwards uses this captured id.
                var focusedId = FocusViewModel.FocusedSession?.Id;
                if (focusedId is null) return;
                var board = Sessions.FirstOrDefault(s => s.SessionId == focusedId.Value);
                if (board is null) return;
                await RestartSessionAsync(board);
                // Re-entry is dispatched, so it runs after RestartSessionAsync has swapped in the
                // new PTY session.
                _dispatcher.TryEnqueue(() =>
                {
                    var session = _sessionManager.Sessions.FirstOrDefault(s => s.Id == focusedId.Value);
                    if (session is null || session.PtySession is null) return;
                    _ = FocusViewModel.EnterAsync(session);
                    BroadcastEffectiveAppearance(session);
                });
            },
            contextRouter,
            RemoveFocusedSessionWithWorktreeCleanupAsync,
            changes,
            shellSessionManager,
            () => _settings.ShellCommand,
            _settings.ShellCommands,
            PersistShellCommandsAsync,
            _gitService);

        // Resolve slot-number collisions, then place each card on the first
        // free spiral slot; moved cards are persisted in one save below.
        var existingSessions = _sessionManager.Sessions;
        // Duplicate slot numbers from persisted state are resolved before any card is built.
        // HydrateSlotBindings below then sees at most one session per slot.
        var reconciledSlots = SlotUniquenessResolver.Resolve(
                existingSessions
                    .Select(s => (s.Id, s.SlotNumber))
                    .ToList())
            .ToDictionary(t => t.Item1, t => t.Item2);
        // Occupants grow as the loop runs, so each card only avoids the cards placed before it.
        // The first card keeps its stored position unless that position falls outside the search
        // area.
        var occupants = new List<CardRect>();
        var layoutDirty = false;
        foreach (var session in existingSessions)
        {
            if (reconciledSlots.TryGetValue(session.Id, out var reconciledSlot)
                && reconciledSlot != session.SlotNumber)
            {
                session.SlotNumber = reconciledSlot;
            }
            // The search starts at the stored position. A card already clear of the others keeps
            // its coordinates, and no position update is issued for it.
            var (freeX, freeY) = CardOverlapResolver.FirstFreeSpiralSlot(
                (session.BoardPosition.X, session.BoardPosition.Y),
                ActiveSkinSize.Width,
                ActiveSkinSize.Height,
                _settings.RectangleSpacing,
                4000,
                4000,
                occupants);
            // The occupant is recorded at the free position, not at the stored one, so later cards
            // avoid where this card actually ends up.
            occupants.Add(new CardRect(freeX, freeY, ActiveSkinSize.Width, ActiveSkinSize.Height));

            var vm = new SessionCardViewModel(session, RequestRemoveSession, _gitService, _settings.ContextMeter, _sessionManager, _dispatcher);
            if (freeX != session.BoardPosition.X || freeY != session.BoardPosition.Y)
            {
                vm.X = freeX;
                vm.Y = freeY;
                // The position update is not awaited. The single SaveAsync below reads session
                // positions, so it can run before these updates land.
                _ = _sessionManager.UpdateBoardPositionAsync(
                    session.Id,
                    new BoardPosition(freeX, freeY));
                layoutDirty = true;
            }

            vm.PropertyChanged += OnCardPropertyChanged;
            Sessions.Add(vm);
        }

        if (layoutDirty)
        {
            _ = _stateStore.SaveAsync(BuildStateFromSessions());
        }

        // Runs after every card is in Sessions. Running it earlier would leave slots unbound for
        // the cards not yet added.
        HydrateSlotBindings();

        // The handler is attached after the initial fill, so the constructor's own Adds do not
        // trigger the manually-added-repo auto-clear.
        Sessions.CollectionChanged += (_, e) =>
        {
            OnPropertyChanged(nameof(HasNoSessions));
            RecomputeLiveSessionCount();
            AutoClearManuallyAddedForNewSessions(e);
        };

        // Session events are subscribed only after the initial cards exist. A session added later
        // arrives through OnSessionAdded and is not duplicated by the loop above.
        _sessionManager.SessionAdded += OnSessionAdded;
        _sessionManager.SessionRemoved += OnSessionRemoved;
        _sessionManager.SessionStatusChanged += OnSessionStatusChanged;
        _sessionManager.SessionBackgroundWorkChanged += OnSessionBackgroundWorkChanged;
        _sessionManager.SessionContextCleared += OnSessionContextCleared;
        _sessionManager.SessionResumeFailed += OnSessionResumeFailed;
        _sessionManager.SessionBranchChanged += OnSessionBranchChanged;
        _sessionManager.SessionRebindInFlightChanged += OnSessionRebindInFlightChanged;
        _sessionManager.SessionUnseenChanged += OnSessionUnseenChanged;

        if (_usageProbeService is not null)
        {
            _usageProbeService.SnapshotChanged += OnSnapshotChanged;
        }

        if (_entitlementService is not null)
        {
            _entitlementService.Changed += OnEntitlementChanged;
        }

        // Theme changes raised by the theming subsystem re-broadcast the
        // effective appearance while personalization is locked.
        if (ThemeService is not null)
        {
            ThemeService.ThemeChanged += OnThemeChangedRebroadcast;
        }
    }

    /// <summary>
    /// Re-broadcasts the effective appearance of every session after a theme
    /// change while personalization is locked (the locked appearance follows
    /// the theme). No-op when personalization is unlocked.
    /// </summary>
    private void OnThemeChangedRebroadcast(object? sender, GardaBex.Core.Theming.ResolvedTheme theme)
    {
        // With personalization unlocked, appearance comes from settings and overrides, not from
        // the theme, so a theme change does not alter it.
        if (Capabilities.PersonalizationUnlocked)
        {
            return;
        }
        _dispatcher.TryEnqueue(() =>
        {
            foreach (var session in _sessionManager.Sessions)
            {
                BroadcastEffectiveAppearance(session);
            }
        });
    }

    /// <summary>
    /// Re-applies capability-dependent state when the entitlement set
    /// changes: raises <see cref="Capabilities"/>, refreshes an already built
    /// skin catalog and re-applies the active skin, and re-broadcasts every
    /// session's effective appearance.
    /// </summary>
    private void OnEntitlementChanged(object? sender, EventArgs e)
    {
        _dispatcher.TryEnqueue(() =>
        {
            OnPropertyChanged(nameof(Capabilities));
            // A catalog that was never built is left unbuilt. The capability check runs on its
            // first Refresh anyway.
            if (_skinCatalog is not null)
            {
                _skinCatalog.Refresh();
                // Re-applying the active skin re-reads overrides, so a lost or regained
                // personalization capability shows up on the cards.
                _ = ApplySkinAsync(SettingsActiveSkinId);
            }

            foreach (var session in _sessionManager.Sessions)
            {
                BroadcastEffectiveAppearance(session);
            }
        });
    }

    /// <summary>Records the board window's HWND.</summary>
    public void SetOwnerHwnd(nint hwnd)
    {
        _ownerHwnd = hwnd;
    }

    /// <summary>
    /// Stores the host window's <see cref="Microsoft.UI.Xaml.XamlRoot"/> so
    /// the ViewModel can host dialogs.
    /// </summary>
    public void SetXamlRoot(Microsoft.UI.Xaml.XamlRoot root)
    {
        _xamlRoot = root;
    }

    /// <summary>
    /// Constructs a fresh <see cref="NewSessionViewModel"/> with the
    /// coordinator dependencies wired in.
    /// </summary>
    public NewSessionViewModel CreateNewSessionViewModel(Func<string, Task<string?>> browseFolderAsync)
    {
        ArgumentNullException.ThrowIfNull(browseFolderAsync);

        if (_gitService is null)
        {
            throw new InvalidOperationException(
                "BoardViewModel: gitService is null; New Session Surface requires git.");
        }

        var coordinator = new NewSessionSurfaceCoordinator(
            _gitService,
            _isGitAvailable,
            hostingSessionLookup: LookupHostingSessionForWorktree,
            logger: _logger);

        var surface = new NewSessionViewModel(
            coordinator,
            _recentDirectoriesStore,
            _logger,
            browseFolderAsync,
            initialSkipPermissions: _settings.LastSkipPermissionsChoice,
            addWorktreeAsync: AddWorktreeForNewSessionAsync,
            showToastError: (title, body) => _toastService?.ShowError(title, body),
            dispatcher: _dispatcher,
            activeSessionNamesProvider: () => Sessions.Select(s => s.Name).ToArray(),
            modelPickerProbe: _modelPickerProbe,
            initialModelAlias: _lastSelectedModelAlias,
            initialEffortLevel: _lastSelectedEffortLevel,
            warnConfirmAsync: WarnConfirmAsync);
        surface.Reset(_settings.LastSkipPermissionsChoice);
        return surface;
    }

    /// <summary>
    /// Returns the name of the first session hosted at
    /// <paramref name="worktreePath"/> and the number of such sessions.
    /// Paths are normalized and compared case-insensitively.
    /// </summary>
    private (string? Name, int Count) LookupHostingSessionForWorktree(string worktreePath)
    {
        var normalized = NormalizePathForCompare(worktreePath);
        string? firstName = null;
        var count = 0;
        foreach (var card in Sessions)
        {
            if (string.IsNullOrEmpty(card.WorktreePath)) continue;
            // Cards without a worktree path are never counted as hosts. The returned count covers
            // worktree cards only.
            if (!string.Equals(NormalizePathForCompare(card.WorktreePath), normalized, StringComparison.OrdinalIgnoreCase))
                continue;
            if (firstName is null)
            {
                firstName = card.Name;
            }
            count++;
        }
        return (firstName, count);
    }

    private static string NormalizePathForCompare(string path)
    {
        try
        {
            // Trailing separators are trimmed so a path with and without a final slash compares
            // equal. Paths that GetFullPath rejects fall back to a slash-normalized raw form.
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch
        {
            return path.Replace('/', '\\').TrimEnd('\\', '/');
        }
    }

    private async Task<bool> WarnConfirmAsync(string title, string body)
    {
        // Without a XAML root no dialog can be shown, so the warning counts as declined.
        if (_xamlRoot is null)
        {
            return false;
        }

        var dialog = new ContentDialog
        {
            Title = title,
            Content = body,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = _xamlRoot,
        };
        var choice = await dialog.ShowAsync();
        return choice == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Adds the worktree chosen in the New Session surface, resolving the
    /// main repository from the selected working directory.
    /// </summary>
    private async Task<GitResult> AddWorktreeForNewSessionAsync(NewSessionResult result, CancellationToken ct)
    {
        if (_gitService is null ||
            result.WorktreePath is null ||
            result.Branch is null)
        {
            // Returning exit code 0 with no output makes a missing git service or missing input
            // look like a successful no-op.
            return new GitResult(0, string.Empty, string.Empty);
        }

        // `git worktree add` runs against the main repository path so the
        // worktree path does not resolve against the process working directory.
        var mainRepoPath = await _gitService.GetMainRepoPathAsync(result.WorkingDirectory, ct).ConfigureAwait(false);
        // A start point means a new branch is created from it. Without one, the existing branch is
        // checked out into the worktree.
        var createBranch = result.StartPoint is not null;
        return await _gitService.AddWorktreeAsync(
            mainRepoPath,
            result.WorktreePath,
            result.Branch,
            createBranch,
            result.StartPoint,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the waiting New Session task with a non-null
    /// <paramref name="result"/> (created) or null (cancelled).
    /// </summary>
    public void CompleteNewSession(NewSessionResult? result)
    {
        // Null results mean cancelled. Called when no flow is waiting, it does nothing.
        _newSessionCompletion?.TrySetResult(result);
    }

    private System.Threading.Tasks.TaskCompletionSource<NewSessionResult?>? _newSessionCompletion;
    private string? _lastSelectedModelAlias;
    private string? _lastSelectedEffortLevel;

    /// <summary>
    /// Folder-picker callback wired by the host page.
    /// </summary>
    public Func<string, Task<string?>>? BrowseFolderAsync { get; set; }

    /// <summary>
    /// True while the in-board New Session surface is open.
    /// </summary>
    [ObservableProperty]
    private bool _isNewSessionSurfaceVisible;

    /// <summary>
    /// The New Session surface's view-model while the surface is open.
    /// </summary>
    [ObservableProperty]
    private NewSessionViewModel? _currentNewSessionViewModel;

    [RelayCommand]
    private async Task NewSessionAsync()
    {
        _logger.Information(
            "BoardViewModel.NewSessionAsync invoked: _xamlRoot={HasXamlRoot}, BrowseFolderAsync={HasBrowse}",
            _xamlRoot is not null,
            BrowseFolderAsync is not null);

        if (_xamlRoot is null)
        {
            _logger.Warning("BoardViewModel.NewSessionAsync early-return: _xamlRoot is null (window not yet activated?)");
            return;
        }
        if (BrowseFolderAsync is null)
        {
            _logger.Warning("BoardViewModel.NewSessionAsync early-return: BrowseFolderAsync is null (host did not wire it up)");
            return;
        }
        // The session cap is enforced before the surface opens; a refused
        // create shows the upsell instead.
        if (!CanStartSession())
        {
            _logger.Information(
                "BoardViewModel.NewSessionAsync gated by session cap (active >= {Cap}); showing upsell.",
                Capabilities.MaxActiveSessions);
            await ShowUpsellAsync(GardaBex.UI.Upsell.UpsellReason.SecondSession).ConfigureAwait(false);
            return;
        }

        NewSessionViewModel surfaceVm;
        try
        {
            surfaceVm = CreateNewSessionViewModel(BrowseFolderAsync);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "BoardViewModel: failed to create NewSessionViewModel");
            return;
        }

        // Recents are loaded before the surface becomes visible, so it opens populated.
        await surfaceVm.LoadRecentsAsync(CancellationToken.None).ConfigureAwait(false);
        _newSessionCompletion = new TaskCompletionSource<NewSessionResult?>();
        _dispatcher.TryEnqueue(() =>
        {
            CurrentNewSessionViewModel = surfaceVm;
            IsNewSessionSurfaceVisible = true;
        });

        // Bridge the surface VM's ResultTask so closing the surface resolves
        // the same completion source.
        _ = surfaceVm.ResultTask.ContinueWith(
            t => _newSessionCompletion?.TrySetResult(t.Result),
            TaskScheduler.Default);

        NewSessionResult? result;
        try
        {
            result = await _newSessionCompletion.Task.ConfigureAwait(false);
        }
        finally
        {
            // The last model choice is remembered even on cancel, but only when a model was
            // picked. A null alias keeps the previous choice.
            if (surfaceVm.SelectedModelAlias is not null)
            {
                _lastSelectedModelAlias = surfaceVm.SelectedModelAlias;
                _lastSelectedEffortLevel = surfaceVm.SelectedEffortLevel;
            }

            // The surface is hidden in the finally block, so a faulted result still clears the
            // visible flag and the VM reference.
            _dispatcher.TryEnqueue(() =>
            {
                IsNewSessionSurfaceVisible = false;
                CurrentNewSessionViewModel = null;
            });
            // Clearing the field makes a late CompleteNewSession call a no-op once this flow has
            // finished.
            _newSessionCompletion = null;
        }

        if (result is null) return;

        // Check out the chosen branch before spawning so the agent starts on it.
        if (!await RunPreSpawnCheckoutAsync(result).ConfigureAwait(false))
        {
            return;
        }

        var spawnDirectory = ResolveSpawnDirectory(result);

        var session = new Session
        {
            Name = result.Name,
            WorkingDirectory = spawnDirectory,
            WorktreePath = result.WorktreePath,
            Branch = result.Branch,
            SkipPermissions = result.SkipPermissions,
            PermissionMode = result.SkipPermissions ? "bypassPermissions" : "default",
            Model = result.Model,
            Effort = result.Effort,
            NotifyOnFinish = _settings.NotifyOnFinishDefault,
        };

        // Persist the skip-permissions choice before spawning.
        if (result.SkipPermissions != _settings.LastSkipPermissionsChoice && _settingsStore is not null)
        {
            try
            {
                _settings = await _settingsStore.UpdateAsync(s => s with { LastSkipPermissionsChoice = result.SkipPermissions });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "BoardViewModel: failed to persist LastSkipPermissionsChoice");
            }
        }

        await _sessionManager.AddAsync(session);
        // The background is cached on the session before the spawn, so the new process sees the
        // current appearance.
        session.EffectiveTerminalBackground = GetEffectiveAppearance(session).background;
        await _sessionManager.SpawnAsync(
            session.Id,
            new GardaBex.ConPty.PtySpawnOptions
            {
                CommandLine = "claude.exe",
                WorkingDirectory = spawnDirectory,
            });

        _dispatcher.TryEnqueue(() =>
        {
            // The session is looked up again by id on the dispatcher. If it was removed in the
            // meantime, focus is not entered.
            var fresh = _sessionManager.Sessions.FirstOrDefault(s => s.Id == session.Id);
            if (fresh is null) return;
            FocusedSession = fresh;
            _ = FocusViewModel.EnterAsync(fresh);
            BroadcastEffectiveAppearance(fresh);
        });
    }

    /// <summary>
    /// Pre-spawn branch checkout. SwitchBranchInExisting checks out in
    /// <c>result.WorktreePath</c>; WorkHere checks out in the working
    /// directory unless it is already on the branch. Failures surface as an
    /// error toast and abort the New Session flow (returns false).
    /// </summary>
    internal async Task<bool> RunPreSpawnCheckoutAsync(NewSessionResult result)
    {
        if (_gitService is null || result.Branch is null) return true;

        switch (result.Placement)
        {
            case Placement.SwitchBranchInExisting:
                // Without a worktree path there is nothing to check out, and the method falls
                // through to return true.
                if (result.WorktreePath is null) break;
                return await CheckoutOrToastAsync(result.WorktreePath, result.Branch, result.Placement).ConfigureAwait(false);

            case Placement.WorkHere:
                var currentInWorkingDir = await _gitService.GetCurrentBranchAsync(result.WorkingDirectory, CancellationToken.None).ConfigureAwait(false);
                // Ordinal comparison means a branch name differing only in case still triggers a
                // checkout.
                if (string.Equals(currentInWorkingDir, result.Branch, StringComparison.Ordinal))
                {
                    return true;
                }
                return await CheckoutOrToastAsync(result.WorkingDirectory, result.Branch, result.Placement).ConfigureAwait(false);
        }
        return true;
    }

    private async Task<bool> CheckoutOrToastAsync(string targetPath, string branch, Placement placement)
    {
        var checkout = await _gitService!.CheckoutBranchAsync(targetPath, branch, CancellationToken.None).ConfigureAwait(false);
        if (checkout.ExitCode == 0)
        {
            return true;
        }

        var stderr = string.IsNullOrWhiteSpace(checkout.StdErr) ? "(no stderr)" : checkout.StdErr;
        _toastService?.ShowError(
            $"Can't switch to {branch}",
            GardaBex.Git.GitCheckoutFailure.Explain(branch, checkout.StdErr));
        _logger.Warning(
            "BoardViewModel: {Placement} checkout failed at {Path} for {Branch}: {StdErr}",
            placement, targetPath, branch, stderr);
        return false;
    }

    /// <summary>
    /// Resolves the directory the spawned session should run in. For
    /// worktree sessions started from a subdirectory of the main repo, the
    /// matching subdirectory inside the worktree is used; when it is missing
    /// the worktree root is used and a toast is shown.
    /// </summary>
    private string ResolveSpawnDirectory(NewSessionResult result)
    {
        if (result.WorktreePath is null || result.MainRepoPath is null)
        {
            return result.WorkingDirectory;
        }
        // Both paths are made full and stripped of trailing separators, so "C:\repo\" and
        // "C:\repo" compare equal.
        var mainFull = Path.GetFullPath(result.MainRepoPath).TrimEnd('\\', '/');
        var spawnFull = Path.GetFullPath(result.WorkingDirectory).TrimEnd('\\', '/');
        if (string.Equals(mainFull, spawnFull, StringComparison.OrdinalIgnoreCase))
        {
            return result.WorktreePath;
        }
        // The separator is appended before the prefix test, so a sibling such as "C:\repo2" does
        // not count as inside "C:\repo".
        if (!spawnFull.StartsWith(mainFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !spawnFull.StartsWith(mainFull + "/", StringComparison.OrdinalIgnoreCase))
        {
            return result.WorktreePath;
        }
        // For example, main "C:\repo", working directory "C:\repo\src\app" and worktree "D:\wt"
        // give "src\app", and the candidate is "D:\wt\src\app".
        var relative = Path.GetRelativePath(mainFull, spawnFull);
        var worktreeCandidate = Path.Combine(result.WorktreePath, relative);
        if (Directory.Exists(worktreeCandidate))
        {
            return worktreeCandidate;
        }
        _toastService?.ShowError(
            "Subdirectory not found in worktree",
            $"\"{relative}\" doesn't exist in {result.WorktreePath}; session will start at the worktree root.");
        return result.WorktreePath;
    }

    [RelayCommand]
    private async Task OpenFocusAsync(Guid sessionId)
    {
        var session = _sessionManager.Sessions.FirstOrDefault(s => s.Id == sessionId);
        if (session is null) return;

        // Focus entry is ignored while a rebind is in flight.
        if (session.RebindInFlight) return;

        FocusedSession = session;
        await FocusViewModel.EnterAsync(session);

        BroadcastEffectiveAppearance(session);
    }

    /// <summary>Marks <paramref name="sessionId"/> as seen.</summary>
    public void MarkSessionSeen(Guid sessionId)
    {
        _sessionManager.MarkSeen(sessionId);
    }

    /// <summary>
    /// Enters focus on the selected card unless it is already focused.
    /// </summary>
    public async Task EnterFocusForSelectedAsync()
    {
        var selected = SelectedSession;
        if (selected is null) return;

        var focusedId = FocusedSession?.Id;
        // Re-selecting the already-focused card does not enter focus again.
        if (focusedId is Guid fid && fid == selected.SessionId) return;

        var session = _sessionManager.Sessions.FirstOrDefault(s => s.Id == selected.SessionId);
        if (session is null) return;

        if (session.RebindInFlight) return;

        FocusedSession = session;
        await FocusViewModel.EnterAsync(session);

        BroadcastEffectiveAppearance(session);
    }

    /// <summary>
    /// The effective appearance tuple: session overrides first, then the
    /// board defaults. While personalization is locked the colors are the
    /// theme's canonical defaults and the font family is the app default.
    /// </summary>
    internal (string foreground, string background, string fontFamily, int fontSize, double lineHeight) GetEffectiveAppearance(Session session)
    {
        // While personalization is locked, colors and font family ignore every override. Font size
        // and line height still honor them.
        if (!Capabilities.PersonalizationUnlocked)
        {
            var theme = ThemeService?.Current ?? GardaBex.Core.Theming.ResolvedTheme.Dark;
            var light = theme == GardaBex.Core.Theming.ResolvedTheme.Light;
            // These are fixed light and dark color pairs. Any theme other than Light gets the dark
            // pair.
            var canonicalFg = light ? "#1e1e1e" : "#cccccc";
            var canonicalBg = light ? "#f5f5f5" : "#1e1e1e";
            return (
                foreground: canonicalFg,
                background: canonicalBg,
                fontFamily: Settings.Default.TerminalFontFamily,
                fontSize: session.TerminalFontSize ?? _settings.TerminalFontSize,
                lineHeight: session.TerminalLineHeight ?? _settings.TerminalLineHeight);
        }

        var fg = session.TerminalForeground ?? _settings.TerminalForeground;
        var bg = session.TerminalBackground ?? _settings.TerminalBackground;
        var font = session.TerminalFontFamily ?? _settings.TerminalFontFamily;
        var size = session.TerminalFontSize ?? _settings.TerminalFontSize;
        var lineHeight = session.TerminalLineHeight ?? _settings.TerminalLineHeight;
        return (fg, bg, font, size, lineHeight);
    }

    /// <summary>Pushes the effective appearance to the focus terminal view
    /// and caches the effective background on the session.</summary>
    internal void BroadcastEffectiveAppearance(Session session)
    {
        var (fg, bg, font, size, lh) = GetEffectiveAppearance(session);
        FocusViewModel.TerminalView.SetAppearance(session.Id, fg, bg, font, size, lh);

        session.EffectiveTerminalBackground = bg;

        // The focus surface background is updated only for the focused session. Other sessions
        // only get their cached value refreshed.
        if (FocusViewModel.FocusedSession?.Id == session.Id)
        {
            FocusViewModel.EffectiveTerminalBackground = bg;
        }
    }

    /// <summary>
    /// Hosts the per-session customize-terminal dialog, persists the chosen
    /// appearance via <see cref="GardaBex.Core.SessionManager.SetTerminalAppearanceAsync"/>,
    /// re-broadcasts the effective appearance and saves the board state.
    /// </summary>
    public async Task CustomizeSessionAppearanceAsync(SessionCardViewModel card, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        ArgumentNullException.ThrowIfNull(card);
        if (xamlRoot is null) return;

        var session = _sessionManager.Sessions.FirstOrDefault(s => s.Id == card.SessionId);
        if (session is null) return;

        // Seed the dialog with the effective values.
        var (effectiveFg, effectiveBg, effectiveFont, effectiveSize, effectiveLh) = GetEffectiveAppearance(session);

        CustomizeTerminalDialog dialog;
        try
        {
            dialog = new CustomizeTerminalDialog(effectiveFg, effectiveBg, effectiveFont, effectiveSize, effectiveLh, showResetButton: true) { XamlRoot = xamlRoot };
            // The dialog follows the host's actual theme, not the app default.
            dialog.RequestedTheme = (xamlRoot.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
            dialog.ConfigureGating(Capabilities.PersonalizationUnlocked,
                () => _browserLauncher.Launch(_upgradeUrl));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "CustomizeSessionAppearanceAsync: dialog ctor threw. Inner={Inner} HResult=0x{HResult:X8}",
                ex.InnerException?.ToString() ?? "(none)", ex.HResult);
            return;
        }

        var result = await dialog.ShowAsync();
        // A reset counts as a commit even when the dialog closed by another button.
        if (result != ContentDialogResult.Primary && !dialog.WasResetToDefault)
        {
            return;
        }

        string? selectedFg;
        string? selectedBg;
        string? selectedFont;
        int? selectedSize;
        double? selectedLh;
        if (dialog.WasResetToDefault)
        {
            // Reset clears every per-session override so the session inherits
            // the defaults again.
            selectedFg = null;
            selectedBg = null;
            selectedFont = null;
            selectedSize = null;
            selectedLh = null;
        }
        else
        {
            selectedFg = dialog.SelectedForeground;
            selectedBg = dialog.SelectedBackground;
            selectedFont = dialog.SelectedFontFamily;
            selectedSize = dialog.SelectedFontSize;
            selectedLh = dialog.SelectedLineHeight;
        }

        // Changes are measured against the effective values that seeded the dialog, not against
        // stored overrides. Picking a value equal to the inherited default still counts as
        // unchanged.
        var fgChanged = !string.Equals(selectedFg, effectiveFg, StringComparison.Ordinal);
        var bgChanged = !string.Equals(selectedBg, effectiveBg, StringComparison.Ordinal);
        var fontChanged = !string.Equals(selectedFont, effectiveFont, StringComparison.Ordinal);
        // Each locked edit is discarded with an upsell and reverted to the
        // card's previous value for that field only.
        var fgGated = fgChanged && CosmeticEditGated(PersonalizationField.Foreground);
        var bgGated = bgChanged && CosmeticEditGated(PersonalizationField.Background);
        var fontGated = fontChanged && CosmeticEditGated(PersonalizationField.FontFamily);
        // A reset is never gated, because clearing overrides is allowed while personalization is
        // locked.
        if (!dialog.WasResetToDefault && (fgGated || bgGated || fontGated))
        {
            // A gated field reverts to the card's own override, which may be null, so the session
            // keeps inheriting for that field.
            if (fgGated) selectedFg = card.TerminalForeground;
            if (bgGated) selectedBg = card.TerminalBackground;
            if (fontGated) selectedFont = card.TerminalFontFamily;
            await ShowUpsellAsync(Upsell.UpsellReason.Personalization);
        }

        card.TerminalForeground = selectedFg;
        card.TerminalBackground = selectedBg;
        card.TerminalFontFamily = selectedFont;
        card.TerminalFontSize = selectedSize;
        card.TerminalLineHeight = selectedLh;

        // The store is updated before the broadcast, because GetEffectiveAppearance reads the
        // session's Terminal* fields.
        await _sessionManager.SetTerminalAppearanceAsync(card.SessionId, selectedFg, selectedBg, selectedFont, selectedSize, selectedLh).ConfigureAwait(false);
        await RunOnDispatcherAsync(() => BroadcastEffectiveAppearance(session)).ConfigureAwait(false);
        await _stateStore.SaveAsync(BuildStateFromSessions()).ConfigureAwait(false);
    }

    /// <summary>
    /// Persists the theme mode in settings. No-op when it is unchanged.
    /// </summary>
    public async Task SaveThemeAsync(ThemeMode mode)
    {
        if (_settings.Theme == mode)
        {
            return;
        }

        // The cache is updated first, so the in-memory theme reflects the change even when the
        // store write fails.
        _settings = _settings with { Theme = mode };

        if (_settingsStore is not null)
        {
            try
            {
                _settings = await _settingsStore.UpdateAsync(s => s with { Theme = mode });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "BoardViewModel: failed to persist theme {Mode}", mode);
            }
        }
    }

    /// <summary>
    /// Persists the default terminal text color, background, font family,
    /// size and line height in settings, re-broadcasting to sessions that
    /// inherit the defaults. Locked color/font edits are discarded with an
    /// upsell.
    /// </summary>
    public async Task SaveDefaultTerminalAppearanceAsync(string foreground, string background, string fontFamily, int fontSize, double lineHeight)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(foreground);
        ArgumentException.ThrowIfNullOrWhiteSpace(background);
        ArgumentException.ThrowIfNullOrWhiteSpace(fontFamily);

        // Each gate compares against the stored default. An unchanged color is never gated, even
        // while personalization is locked.
        var fgGated = foreground != _settings.TerminalForeground
            && CosmeticEditGated(PersonalizationField.Foreground);
        var bgGated = background != _settings.TerminalBackground
            && CosmeticEditGated(PersonalizationField.Background);
        var fontGated = fontFamily != _settings.TerminalFontFamily
            && CosmeticEditGated(PersonalizationField.FontFamily);
        if (fgGated || bgGated || fontGated)
        {
            if (fgGated) foreground = _settings.TerminalForeground;
            if (bgGated) background = _settings.TerminalBackground;
            if (fontGated) fontFamily = _settings.TerminalFontFamily;
            await ShowUpsellAsync(Upsell.UpsellReason.Personalization).ConfigureAwait(false);
        }

        var colorsChanged = foreground != _settings.TerminalForeground
            || background != _settings.TerminalBackground
            || fontFamily != _settings.TerminalFontFamily
            || fontSize != _settings.TerminalFontSize
            || lineHeight != _settings.TerminalLineHeight;
        _settings = _settings with
        {
            TerminalForeground = foreground,
            TerminalBackground = background,
            TerminalFontFamily = fontFamily,
            TerminalFontSize = fontSize,
            TerminalLineHeight = lineHeight,
        };

        // Re-broadcast to every session that doesn't carry its own override.
        if (colorsChanged)
        {
            // The broadcast runs on the UI thread and is awaited, so the terminal view is updated
            // before the settings write starts.
            await RunOnDispatcherAsync(BroadcastAppearanceForInheritingSessions).ConfigureAwait(false);
        }

        if (_settingsStore is not null)
        {
            try
            {
                var updated = await _settingsStore.UpdateAsync(s => s with
                {
                    TerminalForeground = foreground,
                    TerminalBackground = background,
                    TerminalFontFamily = fontFamily,
                    TerminalFontSize = fontSize,
                    TerminalLineHeight = lineHeight,
                });
                _settings = updated;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "BoardViewModel: failed to persist default terminal appearance");
            }
        }
    }

    /// <summary>Re-broadcasts the appearance to every session that lacks at
    /// least one of its own Terminal* overrides, so it picks up the
    /// board-wide defaults.</summary>
    public void BroadcastAppearanceForInheritingSessions()
    {
        foreach (var session in _sessionManager.Sessions)
        {
            // A session is skipped only when all five overrides are set. A session with any one
            // field inherited is re-broadcast.
            if (session.TerminalForeground is not null
                && session.TerminalBackground is not null
                && session.TerminalFontFamily is not null
                && session.TerminalFontSize is not null
                && session.TerminalLineHeight is not null)
            {
                continue;
            }

            BroadcastEffectiveAppearance(session);
        }
    }

    [RelayCommand]
    private void CloseFocus()
    {
        FocusedSession = null;
    }

    /// <summary>Read-only access to the slot bindings (key 1..9, value the
    /// session id).</summary>
    public IReadOnlyDictionary<int, Guid> SlotBindings => _slotBindings;

    /// <summary>Repopulates <see cref="_slotBindings"/> from the Sessions
    /// collection.</summary>
    public void HydrateSlotBindings()
    {
        _slotBindings.Clear();
        foreach (var card in Sessions)
        {
            // Slots outside 1 to 9 are ignored, so a bad persisted slot number leaves no binding.
            if (card.SlotNumber is { } slot and >= 1 and <= 9)
            {
                _slotBindings[slot] = card.SessionId;
            }
        }
    }

    /// <summary>Binds <paramref name="session"/> to Ctrl+<paramref name="slot"/>.
    /// A prior holder of the slot is unbound first, and the session's prior
    /// slot is vacated. Persists the change.</summary>
    public void BindSlot(int slot, SessionCardViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (slot is < 1 or > 9)
        {
            return;
        }

        // The session's old slot is vacated, so one session never holds two keys.
        if (session.SlotNumber is { } prevSlot && prevSlot != slot)
        {
            _slotBindings.Remove(prevSlot);
        }

        // A different holder of the target slot is unbound both on its card and in the session
        // manager before the new binding is written.
        if (_slotBindings.TryGetValue(slot, out var prevHolderId) && prevHolderId != session.SessionId)
        {
            var priorHolder = Sessions.FirstOrDefault(s => s.SessionId == prevHolderId);
            if (priorHolder is not null)
            {
                priorHolder.SlotNumber = null;
            }
            // The store update for the displaced holder is not awaited. The binding map is already
            // updated.
            _sessionManager.SetSlotNumberAsync(prevHolderId, null);
        }

        _slotBindings[slot] = session.SessionId;
        session.SlotNumber = slot;
        _sessionManager.SetSlotNumberAsync(session.SessionId, slot);
        // The save is not awaited and reads the session records, so it may run before the slot
        // updates land.
        _stateStore.SaveAsync(BuildStateFromSessions());
    }

    /// <summary>Clears the slot binding for Ctrl+<paramref name="slot"/> if any.</summary>
    public void UnbindSlot(int slot)
    {
        if (!_slotBindings.TryGetValue(slot, out var sessionId))
        {
            return;
        }

        _slotBindings.Remove(slot);
        var card = Sessions.FirstOrDefault(s => s.SessionId == sessionId);
        if (card is not null)
        {
            card.SlotNumber = null;
        }
        _sessionManager.SetSlotNumberAsync(sessionId, null);
        _stateStore.SaveAsync(BuildStateFromSessions());
    }

    /// <summary>Enters focus on the session bound to Ctrl+<paramref name="slot"/>
    /// and pulses its card. No-op when the slot is empty.</summary>
    public void RecallSlot(int slot)
    {
        if (!_slotBindings.TryGetValue(slot, out var sessionId))
        {
            return;
        }

        var session = _sessionManager.Sessions.FirstOrDefault(s => s.Id == sessionId);
        if (session is null) return;
        FocusedSession = session;
        // The appearance broadcast waits for focus entry and runs back on the dispatcher, because
        // the continuation runs on the thread pool.
        _ = FocusViewModel.EnterAsync(session).ContinueWith(
            _ => _dispatcher.TryEnqueue(() => BroadcastEffectiveAppearance(session)),
            TaskScheduler.Default);

        var card = Sessions.FirstOrDefault(s => s.SessionId == sessionId);
        if (card is null) return;
        card.RaiseSlotPulse();
    }

    /// <summary>Slot bindings 1..9 to session ids.</summary>
    private readonly Dictionary<int, Guid> _slotBindings = new();

    /// <summary>Exits focus mode by clearing the focused session.</summary>
    public void MinimizeFocus()
    {
        FocusedSession = null;
    }

    /// <summary>
    /// Removes every session that is stopped or failed.
    /// </summary>
    [RelayCommand]
    private async Task RemoveAllStoppedAsync()
    {
        var stoppedIds = Sessions
            .Where(c => c.Status is SessionStatus.Errored or SessionStatus.Stopped)
            .Select(c => c.SessionId)
            .ToArray();
        foreach (var id in stoppedIds)
        {
            // Removal runs one session at a time, each with a 5-second timeout for the process to
            // exit.
            await _sessionManager.RemoveAsync(id, TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Persists a new session order. Calls arriving while a reorder is in
    /// flight are coalesced; only the latest pending order is applied next.
    /// </summary>
    public async Task ReorderSessionsAsync(IReadOnlyList<Guid> orderedIds)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);

        // Calls are coalesced rather than queued, because only the newest order matters. For
        // example, with orders A, B and C issued while A is saving, B is overwritten by C, so A is
        // saved and then C. B is never written.
        if (_reorderInFlight)
        {
            _pendingReorderIds = orderedIds;
            return;
        }

        _reorderInFlight = true;
        try
        {
            var current = orderedIds;
            // Each pass re-checks the pending slot after its await. An order that arrives during
            // the save is picked up by this same loop and does not start a second writer.
            while (true)
            {
                try
                {
                    await _sessionManager.ReorderAsync(current);
                }
                catch (Exception ex)
                {
                    // A failed save is logged and the loop continues. A newer pending order still
                    // gets applied, and the in-flight flag is always cleared in the finally block.
                    _logger.Error(ex, "BoardViewModel: ReorderSessionsAsync persist failed");
                }

                if (_pendingReorderIds is null)
                {
                    break;
                }

                current = _pendingReorderIds;
                _pendingReorderIds = null;
            }
        }
        finally
        {
            _reorderInFlight = false;
        }
    }

    /// <summary>
    /// Renames the session identified by <paramref name="sessionId"/> to the
    /// trimmed <paramref name="newName"/>. Empty names are ignored.
    /// </summary>
    public async Task RenameSessionAsync(Guid sessionId, string newName)
    {
        ArgumentNullException.ThrowIfNull(newName);
        var trimmed = newName.Trim();
        // A name that is blank after trimming is ignored and no rename happens.
        if (trimmed.Length == 0)
        {
            return;
        }

        try
        {
            await _sessionManager.RenameAsync(sessionId, trimmed);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "BoardViewModel: RenameSessionAsync failed for {SessionId}", sessionId);
            return;
        }

        // Mirror the new name into the card view-model.
        var card = Sessions.FirstOrDefault(s => s.SessionId == sessionId);
        if (card is not null)
        {
            // The card is updated only after the manager accepted the rename. A failure leaves the
            // old name showing.
            _dispatcher.TryEnqueue(() => card.Name = trimmed);
        }
    }
    [RelayCommand]
    private async Task PersistLayoutAsync()
    {
        try
        {
            // Card positions are pushed to the sessions first. BuildStateFromSessions reads the
            // session records, not the cards.
            foreach (var vm in Sessions)
            {
                await _sessionManager.UpdateBoardPositionAsync(
                    vm.SessionId,
                    new BoardPosition(vm.X, vm.Y));
            }

            await _stateStore.SaveAsync(BuildStateFromSessions());
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "BoardViewModel: failed to persist layout");
        }
    }

    /// <summary>
    /// Builds a serializable <see cref="BoardState"/> from the live
    /// <see cref="Session"/> records.
    /// </summary>
    private BoardState BuildStateFromSessions()
    {
        return new BoardState
        {
            Sessions = _sessionManager.Sessions.Select(s => new PersistedSession
            {
                Id = s.Id,
                Name = s.Name,
                WorkingDirectory = s.WorkingDirectory,
                WorktreePath = s.WorktreePath,
                Branch = s.Branch,
                BoardPosition = new PersistedBoardPosition(s.BoardPosition.X, s.BoardPosition.Y),
                SkipPermissions = s.SkipPermissions,
                SlotNumber = s.SlotNumber,
                TerminalForeground = s.TerminalForeground,
                TerminalBackground = s.TerminalBackground,
                TerminalFontFamily = s.TerminalFontFamily,
                TerminalFontSize = s.TerminalFontSize,
                TerminalLineHeight = s.TerminalLineHeight,
                AccentColor = s.AccentColor,
                SkinId = s.SkinId,
                NotifyOnFinish = s.NotifyOnFinish,
                IsUnseen = s.IsUnseen,
                LastClaudeSessionId = s.LastClaudeSessionId,
                LastClaudeSessionCwd = s.LastClaudeSessionCwd,
                LastClaudeSessionHasTurn = s.LastClaudeSessionHasTurn,
                Model = s.Model,
                Effort = s.Effort,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Applies and persists the settings page values: updates the in-memory
    /// cache, hot-applies runtime settings (audio device, turn-end threshold,
    /// unseen marker, context meter, submit mode, terminal colors) and writes
    /// them through the settings store. Locked color edits are discarded with
    /// an upsell.
    /// </summary>
    public async Task SaveSettingsAsync(
        bool autoCollapseOnWorking,
        bool submitWithoutCollapseInverted = false,
        string gitExecutablePath = "auto",
        int? userLimitTokens = null,
        int warningTokens = 150_000,
        int criticalTokens = 180_000,
        string? terminalForeground = null,
        string? terminalBackground = null,
        bool? notifyOnFinishDefault = null,
        string? updateFeedUrl = null,
        int? soundMasterVolume = null,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>>? skinSoundVolumes = null,
        int? turnEndMinSeconds = null,
        bool? sendDiagnosticReports = null,
        bool? showUnseenMarker = null,
        bool soundOutputDeviceProvided = false,
        string? soundOutputDeviceId = null,
        string? commentIntro = null,
        string? shellCommand = null)
    {
        // A blank git path normalizes to "auto".
        var normalizedGitPath = string.IsNullOrWhiteSpace(gitExecutablePath) ? "auto" : gitExecutablePath;
        // A null argument keeps the current value, while a blank string resets to the default. A
        // value that is only whitespace therefore resets rather than being stored.
        var newShellCommand = shellCommand is null
            ? _settings.ShellCommand
            : string.IsNullOrWhiteSpace(shellCommand) ? Settings.Default.ShellCommand : shellCommand.Trim();
        var newCommentIntro = commentIntro is null
            ? _settings.CommentIntro
            : string.IsNullOrWhiteSpace(commentIntro) ? Settings.Default.CommentIntro : commentIntro.Trim();
        // A blank color argument means keep the stored color, not clear it.
        var newFg = string.IsNullOrWhiteSpace(terminalForeground) ? _settings.TerminalForeground : terminalForeground;
        var newBg = string.IsNullOrWhiteSpace(terminalBackground) ? _settings.TerminalBackground : terminalBackground;
        // A locked color edit is discarded with an upsell and reverted to the
        // stored value; the other fields stay saveable.
        var fgGated = newFg != _settings.TerminalForeground
            && CosmeticEditGated(PersonalizationField.Foreground);
        var bgGated = newBg != _settings.TerminalBackground
            && CosmeticEditGated(PersonalizationField.Background);
        if (fgGated || bgGated)
        {
            if (fgGated) newFg = _settings.TerminalForeground;
            if (bgGated) newBg = _settings.TerminalBackground;
            await ShowUpsellAsync(Upsell.UpsellReason.Personalization);
        }

        var terminalColorsChanged = newFg != _settings.TerminalForeground || newBg != _settings.TerminalBackground;
        var effectiveNotifyOnFinishDefault = notifyOnFinishDefault ?? _settings.NotifyOnFinishDefault;
        var newUpdateFeedUrl = updateFeedUrl is null
            ? _settings.UpdateFeedUrl
            : updateFeedUrl.Trim();
        // For example, a volume of 150 is stored as 100, and a turn-end value of -5 is stored as
        // 0.
        var newMasterVolume = soundMasterVolume.HasValue
            ? System.Math.Clamp(soundMasterVolume.Value, 0, 100)
            : _settings.SoundMasterVolume;
        var newSkinSoundVolumes = skinSoundVolumes ?? _settings.SkinSoundVolumes;
        var newTurnEndMinSeconds = turnEndMinSeconds.HasValue
            ? System.Math.Clamp(turnEndMinSeconds.Value, 0, 120)
            : _settings.TurnEndMinSeconds;
        var newSendDiagnosticReports = sendDiagnosticReports ?? _settings.SendDiagnosticReports;
        // Only a change from true to false counts. Null to false does not log anything.
        var consentTurnedOff = _settings.SendDiagnosticReports == true && newSendDiagnosticReports == false;
        var newShowUnseenMarker = showUnseenMarker ?? _settings.ShowUnseenMarker;
        var unseenMarkerTurnedOff = _settings.ShowUnseenMarker && !newShowUnseenMarker;
        // The device id changes only when the caller flags it as provided, so passing null can
        // deliberately select the default device.
        var newSoundOutputDeviceId = soundOutputDeviceProvided ? soundOutputDeviceId : _settings.SoundOutputDeviceId;
        var outputDeviceChanged = soundOutputDeviceProvided
            && !string.Equals(newSoundOutputDeviceId, _settings.SoundOutputDeviceId, StringComparison.Ordinal);

        _settings = _settings with
        {
            AutoCollapseOnWorking = autoCollapseOnWorking,
            SubmitWithoutCollapseInverted = submitWithoutCollapseInverted,
            GitExecutablePath = normalizedGitPath,
            ContextMeter = new ContextMeterSettings(userLimitTokens, warningTokens, criticalTokens),
            TerminalForeground = newFg,
            TerminalBackground = newBg,
            NotifyOnFinishDefault = effectiveNotifyOnFinishDefault,
            UpdateFeedUrl = newUpdateFeedUrl,
            SoundMasterVolume = newMasterVolume,
            SkinSoundVolumes = newSkinSoundVolumes,
            TurnEndMinSeconds = newTurnEndMinSeconds,
            SendDiagnosticReports = newSendDiagnosticReports,
            ShowUnseenMarker = newShowUnseenMarker,
            SoundOutputDeviceId = newSoundOutputDeviceId,
            CommentIntro = newCommentIntro,
            ShellCommand = newShellCommand,
        };

        // Switch the audio output device off the UI thread.
        if (outputDeviceChanged)
        {
            var audioOutput = AudioOutput;
            if (audioOutput is not null)
            {
                // Switching the device runs on the thread pool and is awaited, so the settings
                // write follows a completed switch.
                await System.Threading.Tasks.Task.Run(() => audioOutput.Switch(newSoundOutputDeviceId));
            }
        }

        if (consentTurnedOff)
        {
            _logger.Information("Sentry consent disabled; events will stop on next restart.");
        }

        _sessionManager.MinWorkingDurationForTurnEndNotification =
            System.TimeSpan.FromSeconds(newTurnEndMinSeconds);

        _sessionManager.UnseenMarkerEnabled = newShowUnseenMarker;
        if (unseenMarkerTurnedOff)
        {
            // Turning the marker off clears existing unseen flags. Turning it back on does not
            // restore them.
            _sessionManager.ClearAllUnseen();
        }

        var contextSettings = _settings.ContextMeter;
        foreach (var card in Sessions)
        {
            card.UpdateContextMeterSettings(contextSettings);
        }

        SetSubmitModeOnAllViews(submitWithoutCollapseInverted);

        // Apply new default foreground/background to all sessions without per-session override.
        if (terminalColorsChanged)
        {
            BroadcastAppearanceForInheritingSessions();
        }

        if (_settingsStore is not null)
        {
            try
            {
                var updated = await _settingsStore.UpdateAsync(s => s with
                {
                    AutoCollapseOnWorking = autoCollapseOnWorking,
                    SubmitWithoutCollapseInverted = submitWithoutCollapseInverted,
                    GitExecutablePath = normalizedGitPath,
                    ContextMeter = new ContextMeterSettings(userLimitTokens, warningTokens, criticalTokens),
                    TerminalForeground = newFg,
                    TerminalBackground = newBg,
                    NotifyOnFinishDefault = effectiveNotifyOnFinishDefault,
                    UpdateFeedUrl = newUpdateFeedUrl,
                    SoundMasterVolume = newMasterVolume,
                    SkinSoundVolumes = newSkinSoundVolumes,
                    TurnEndMinSeconds = newTurnEndMinSeconds,
                    SendDiagnosticReports = newSendDiagnosticReports,
                    ShowUnseenMarker = newShowUnseenMarker,
                    SoundOutputDeviceId = newSoundOutputDeviceId,
                    CommentIntro = newCommentIntro,
                    ShellCommand = newShellCommand,
                });
                _settings = updated;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "BoardViewModel: failed to persist settings");
            }
        }
    }

    /// <summary>
    /// Applies the submit-mode flag to the focus terminal view.
    /// </summary>
    public void SetSubmitModeOnAllViews(bool inverted)
    {
        FocusViewModel.TerminalView.SetSubmitMode(inverted);
    }

    /// <summary>
    /// Marks one session for one-shot auto-collapse on its next Working
    /// transition.
    /// </summary>
    public void MarkCollapseOnSubmitOnce(Guid sessionId)
    {
        _collapseOnSubmitOnce.Add(sessionId);
    }

    /// <summary>
    /// Audio output device controller, injected by the host. Null in tests.
    /// </summary>
    public IAudioOutputController? AudioOutput { get; set; }
    /// <summary>
    /// Replaces the toast service with one backed by the host InfoBar.
    /// </summary>
    public void WireToastBar(Microsoft.UI.Xaml.Controls.InfoBar infoBar, IDispatcher dispatcher)
    {
        var adapter = new InfoBarAdapter(infoBar);
        _toastService = new BoardToastService(adapter, dispatcher);
    }

    /// <summary>Routes an error toast through the board's toast service.</summary>
    public void ShowErrorToast(string title, string body)
    {
        _toastService?.ShowError(title, body);
    }

    /// <summary>
    /// Creates the "What's new" button ViewModel once. No-op when no update
    /// service is injected or the button already exists.
    /// </summary>
    public void WireWhatsNewButton()
    {
        // Built at most once. A second call keeps the existing button.
        if (_updateService is null || _whatsNewButton is not null) return;
        _whatsNewButton = new WhatsNewButtonViewModel(
            _updateService,
            _settingsStore,
            _dispatcher,
            _settings,
            _logger);
    }

    /// <summary>
    /// Opens the What's-new page, first marking the button's release as seen.
    /// </summary>
    [RelayCommand]
    private async Task OpenWhatsNewPageAsync()
    {
        if (_updateService is null)
        {
            _logger.Debug("OpenWhatsNewPage: no update service; ignoring");
            return;
        }

        if (_whatsNewButton is not null)
        {
            await _whatsNewButton.MarkSeenAsync().ConfigureAwait(false);
            // MarkSeenAsync may have written settings through the button, so the cache is taken
            // from it. Otherwise a later write would overwrite the seen marker.
            _settings = _whatsNewButton.Settings;
        }

        var restartCallback = RequestRestartForUpdate;
        // The feed URL is read from the live cache on each call, not captured once.
        Func<string> getFeedUrl = () => _settings.UpdateFeedUrl;
        Func<string, Task>? setFeedUrl = null;
        if (_settingsStore is not null)
        {
            setFeedUrl = async (string url) =>
            {
                _settings = await _settingsStore.UpdateAsync(s => s with { UpdateFeedUrl = url }).ConfigureAwait(false);
            };
        }

        _dispatcher.TryEnqueue(() =>
        {
            WhatsNewPageViewModel = new WhatsNewPageViewModel(
                _updateService,
                _dispatcher,
                requestClose: CloseWhatsNewPage,
                requestRestartForUpdate: restartCallback,
                logger: _logger,
                getFeedUrl: getFeedUrl,
                setFeedUrl: setFeedUrl);
        });
    }

    /// <summary>
    /// Tears down the What's-new page.
    /// </summary>
    private void CloseWhatsNewPage()
    {
        _dispatcher.TryEnqueue(() =>
        {
            // The page is disposed before it is unbound, so its resources are released even while
            // a binding still holds it.
            WhatsNewPageViewModel?.Dispose();
            WhatsNewPageViewModel = null;
        });
    }

    // ------- Rebind --------------------------------------------------------

    /// <summary>
    /// Switch-branch entry point: confirms, resolves how to handle
    /// uncommitted changes, then rebinds the session to the branch.
    /// </summary>
    public async Task SwitchBranchAsync(SessionCardViewModel target, string branch)
    {
        if (_xamlRoot is null) return;

        var confirmed = await RebindConfirmationDialog.ConfirmSwitchBranchAsync(branch, _xamlRoot);
        if (!confirmed) return;

        var xamlRoot = _xamlRoot;
        // A worktree path takes precedence, so dirty files are checked where the session actually
        // runs.
        var effectiveCwd = target.WorktreePath ?? target.WorkingDirectoryFull;
        var strategy = await ResolveDirtyStrategyAsync(
            effectiveCwd,
            dirty =>
            {
                var tcs = new TaskCompletionSource<DirtyStrategy?>();
                _dispatcher.TryEnqueue(async () =>
                {
                    try
                    {
                        // The dirty-files dialog must be shown on the UI thread. This method can
                        // run off it after ConfigureAwait(false), so the result is routed back
                        // through a completion source.
                        tcs.SetResult(await DirtyBranchSwitchDialog.ShowAsync(branch, dirty, xamlRoot));
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                });
                return tcs.Task;
            }).ConfigureAwait(false);

        // A null strategy means the user cancelled the dirty dialog, and no rebind happens.
        if (strategy is null)
        {
            return;
        }

        await _sessionManager.RebindAsync(
            target.SessionId,
            new SwitchBranch(branch, strategy.Value));
    }

    /// <summary>
    /// Resolves the dirty-strategy for a branch switch. Returns
    /// <see cref="DirtyStrategy.Plain"/> without asking when git is not
    /// wired or there are no tracked uncommitted changes; otherwise delegates
    /// to <paramref name="showDirtyDialog"/>.
    /// </summary>
    internal async Task<DirtyStrategy?> ResolveDirtyStrategyAsync(
        string effectiveCwd,
        Func<IReadOnlyList<GardaBex.Git.GitDirtyFile>, Task<DirtyStrategy?>> showDirtyDialog)
    {
        if (_gitService is null)
        {
            return DirtyStrategy.Plain;
        }

        var dirty = await _gitService
            .GetTrackedDirtyFilesAsync(effectiveCwd, CancellationToken.None)
            .ConfigureAwait(false);

        // With no tracked dirty files, Plain is returned without asking, because there is
        // nothing to lose.
        if (dirty.Count == 0)
        {
            return DirtyStrategy.Plain;
        }

        return await showDirtyDialog(dirty).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the <see cref="SwitchBranchDialog"/> for the session and, when a
    /// different branch is picked, delegates to
    /// <see cref="SwitchBranchAsync(SessionCardViewModel, string)"/>.
    /// </summary>
    public async Task OpenSwitchBranchDialogAsync(SessionCardViewModel target)
    {
        if (_xamlRoot is null || _gitService is null) return;

        var effectiveCwd = target.WorktreePath ?? target.WorkingDirectoryFull;
        var currentBranch = target.Branch;
        var dialog = new SwitchBranchDialog(
            _gitService,
            effectiveCwd,
            currentBranch,
            _toastService,
            _logger,
            _dispatcher);
        dialog.XamlRoot = _xamlRoot;
        await dialog.ShowAsync();

        var selected = dialog.SelectedBranchName;
        if (string.IsNullOrEmpty(selected)) return;
        // Re-picking the current branch is ignored and no rebind happens.
        if (string.Equals(selected, currentBranch, StringComparison.Ordinal)) return;

        await SwitchBranchAsync(target, selected);
    }

    /// <summary>
    /// Switch-worktree entry point: confirms, then rebinds the session to the
    /// chosen worktree ("main" for the main checkout).
    /// </summary>
    public async Task SwitchWorktreeAsync(SessionCardViewModel target, string worktreePath)
    {
        if (_xamlRoot is null) return;

        var confirmed = await RebindConfirmationDialog.ConfirmSwitchWorktreeAsync(
            worktreePath == "main" ? "main checkout" : worktreePath, _xamlRoot);
        if (!confirmed) return;

        await _sessionManager.RebindAsync(target.SessionId, new SwitchWorktree(worktreePath));
    }

    /// <summary>
    /// Create-and-switch entry point: shows the create-worktree dialog then
    /// rebinds the session to the newly created worktree.
    /// </summary>
    public async Task CreateAndSwitchWorktreeAsync(SessionCardViewModel target, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        if (xamlRoot is null) return;

        // The dialog is seeded with the main repository path; falls back to
        // the working directory when git is not wired.
        string mainRepoPath;
        if (_gitService is not null)
        {
            mainRepoPath = await _gitService.GetMainRepoPathAsync(
                target.WorktreePath ?? target.WorkingDirectoryFull,
                CancellationToken.None).ConfigureAwait(false);
        }
        else
        {
            mainRepoPath = target.WorkingDirectoryFull;
        }

        // Route through TaskCompletionSource so the dialog show runs on UI thread.
        var tcs = new TaskCompletionSource<(string? path, string? branch)>();
        _dispatcher.TryEnqueue(async () =>
        {
            try
            {
                var dlg = new CreateWorktreeDialog(mainRepoPath, _ownerHwnd);
                dlg.XamlRoot = xamlRoot;
                var result = await dlg.ShowAsync();
                tcs.SetResult(result == ContentDialogResult.Primary
                    ? (dlg.NewPath, dlg.BranchName)
                    : (null, null));
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        var (newPath, branch) = await tcs.Task.ConfigureAwait(false);
        // A null path means the dialog was cancelled.
        if (newPath is null) return;

        await _sessionManager.RebindAsync(
            target.SessionId,
            new CreateAndSwitchWorktree(newPath, branch));
    }

    /// <summary>
    /// Change-working-directory entry point: shows the directory dialog and
    /// rebinds the session to the picked folder.
    /// </summary>
    public async Task ChangeWorkingDirectoryAsync(SessionCardViewModel target, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        // The folder picker needs an owner window, so the flow does nothing until SetOwnerHwnd has
        // run.
        if (xamlRoot is null || _ownerHwnd == 0) return;

        var currentDirectory = target.WorktreePath ?? target.WorkingDirectoryFull;
        var ownerHwnd = _ownerHwnd;
        var folderPicker = new GardaBex.UI.FolderPicker.Win32FolderPicker();
        Func<Task<string?>> browseProvider = () => folderPicker.PickAsync(currentDirectory, ownerHwnd);

        var dlg = new ChangeWorkingDirectoryDialog(
            currentDirectory,
            browseProvider,
            _recentDirectoriesStore,
            _logger,
            _dispatcher);
        dlg.XamlRoot = xamlRoot;
        await dlg.ShowAsync();

        var newPath = dlg.SelectedPath;
        if (string.IsNullOrEmpty(newPath)) return;

        await _sessionManager.RebindAsync(
            target.SessionId,
            new ChangeWorkingDirectory(newPath));
    }

    /// <summary>
    /// Relaunches a crashed session's process. The restart counts against the
    /// active-session cap; a refused restart shows the upsell.
    /// </summary>
    public async Task RestartSessionAsync(SessionCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);

        if (!CanStartSession(card.SessionId))
        {
            _logger.Information("RestartSessionAsync gated by session cap for {Id}; showing upsell.", card.SessionId);
            await ShowUpsellAsync(Upsell.UpsellReason.SecondSession).ConfigureAwait(false);
            return;
        }

        // Sync the effective background before restarting so the new process
        // starts with the current appearance.
        var sessionForAppearance = _sessionManager.Sessions.FirstOrDefault(s => s.Id == card.SessionId);
        if (sessionForAppearance is not null)
        {
            sessionForAppearance.EffectiveTerminalBackground =
                GetEffectiveAppearance(sessionForAppearance).background;
        }

        try
        {
            await _sessionManager.RestartAsync(card.SessionId, CancellationToken.None).ConfigureAwait(false);

            // A restart that lands in Stopped with an error surfaces it as a toast.
            var session = _sessionManager.Sessions.FirstOrDefault(s => s.Id == card.SessionId);
            // A restart can complete without throwing but leave the session stopped. The error
            // text is then shown as a toast.
            if (session?.Status == SessionStatus.Stopped && !string.IsNullOrEmpty(session.LastError))
            {
                _toastService?.ShowError("Couldn't start session", session.LastError);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RestartSessionAsync: unexpected exception for session {Id}", card.SessionId);
            _toastService?.ShowError("Restart failed", ex.Message);
        }
    }

    /// <summary>
    /// Runs the remove-session flow for the session with the given id.
    /// </summary>
    public async Task RemoveFocusedSessionWithWorktreeCleanupAsync(Guid sessionId, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        var card = Sessions.FirstOrDefault(c => c.SessionId == sessionId);
        if (card is null) return;
        await RemoveSessionWithWorktreeCleanupAsync(card, xamlRoot).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks for confirmation (optionally offering to remove the session's
    /// linked worktree), then removes the session and, if requested, the
    /// worktree - offering a forced removal when git refuses.
    /// </summary>
    public async Task RemoveSessionWithWorktreeCleanupAsync(SessionCardViewModel target, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        if (xamlRoot is null) return;

        var worktreePath = target.WorktreePath;
        var hasWorktree = !string.IsNullOrEmpty(worktreePath);
        if (hasWorktree && _gitService is not null)
        {
            // If WorktreePath is set but not actually a linked worktree,
            // suppress the cleanup checkbox.
            try
            {
                // The cleanup checkbox is offered only for a verified linked worktree. A failed
                // check also hides it.
                if (!await _gitService.IsLinkedWorktreeAsync(worktreePath!, CancellationToken.None).ConfigureAwait(false))
                {
                    hasWorktree = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "RemoveSessionWithWorktreeCleanupAsync: worktree check failed; defaulting to no cleanup option");
                hasWorktree = false;
            }
        }
        var finalHasWorktree = hasWorktree;

        // Asynchronous continuations keep the remove flow from resuming inside the dialog callback
        // on the UI thread.
        var dialogTcs = new TaskCompletionSource<(ContentDialogResult result, bool removeWorktree)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.TryEnqueue(async () =>
        {
            try
            {
                CheckBox? worktreeCheckBox = null;
                object content;
                if (finalHasWorktree)
                {
                    worktreeCheckBox = new CheckBox
                    {
                        Content = $"Also remove the worktree at {worktreePath}",
                        IsChecked = false,
                    };
                    var panel = new StackPanel { Spacing = 8 };
                    panel.Children.Add(new TextBlock
                    {
                        Text = $"\"{target.Name}\" will be permanently removed.",
                        TextWrapping = TextWrapping.Wrap,
                    });
                    panel.Children.Add(worktreeCheckBox);
                    content = panel;
                }
                else
                {
                    content = $"\"{target.Name}\" will be permanently removed.";
                }

                // The title warns about an interrupt only while a process may be running.
                var hasLiveProcess = target.Status is SessionStatus.Running
                    or SessionStatus.Waiting
                    or SessionStatus.Working
                    or SessionStatus.Starting;
                var title = hasLiveProcess
                    ? "Interrupt and close?"
                    : "Close session?";

                var dlg = new ContentDialog
                {
                    Title = title,
                    Content = content,
                    PrimaryButtonText = "Close",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = xamlRoot,
                    RequestedTheme = (xamlRoot.Content as FrameworkElement)?.ActualTheme
                                    ?? ElementTheme.Default,
                };
                var result = await dlg.ShowAsync();
                dialogTcs.SetResult((result, worktreeCheckBox?.IsChecked == true));
            }
            catch (Exception ex)
            {
                dialogTcs.SetException(ex);
            }
        });

        var (dialogResult, removeWorktree) = await dialogTcs.Task.ConfigureAwait(false);
        if (dialogResult != ContentDialogResult.Primary) return;

        // Focus is closed before removal, so the focus surface does not outlive the session.
        if (FocusedSession?.Id == target.SessionId)
        {
            _dispatcher.TryEnqueue(CloseFocus);
        }
        string? mainRepoPath = null;
        if (removeWorktree && worktreePath is not null && _gitService is not null)
        {
            // The main repo is resolved before the session is removed, while the worktree is still
            // in place. git worktree remove then runs against the main repository.
            mainRepoPath = await _gitService
                .GetMainRepoPathAsync(worktreePath, CancellationToken.None)
                .ConfigureAwait(false);
        }

        // The card is flagged as removing before the awaited removal, so the UI can show it during
        // the 5-second stop.
        _dispatcher.TryEnqueue(() => target.IsRemoving = true);

        await _sessionManager.RemoveAsync(target.SessionId, TimeSpan.FromSeconds(5)).ConfigureAwait(false);

        if (removeWorktree && worktreePath is not null && mainRepoPath is not null && _gitService is not null)
        {
            var gitResult = await _gitService.RemoveWorktreeAsync(mainRepoPath, worktreePath, false, CancellationToken.None).ConfigureAwait(false);
            var gitSucceeded = gitResult.ExitCode == 0;
            if (!gitSucceeded)
            {
                // A non-zero exit is treated as a refusal, and a forced retry is offered only when
                // the user confirms.
                var force = await ConfirmForceWorktreeRemovalAsync(worktreePath, xamlRoot);
                if (force)
                {
                    var forceResult = await _gitService.RemoveWorktreeAsync(mainRepoPath, worktreePath, true, CancellationToken.None).ConfigureAwait(false);
                    gitSucceeded = forceResult.ExitCode == 0;
                    if (!gitSucceeded)
                    {
                        _toastService?.ShowError("Worktree removal failed", forceResult.StdErr);
                    }
                }
            }
            // After git reports success the folder is checked again, because a file still in use
            // can leave it on disk.
            if (gitSucceeded &&
                !await EnsureWorktreeDirectoryGoneAsync(worktreePath).ConfigureAwait(false))
            {
                _toastService?.ShowError(
                    "Worktree folder still exists",
                    $"Git removed the worktree, but the folder at \"{worktreePath}\" couldn't be deleted because a file is in use. Close other tools and delete it manually.");
            }
        }
    }

    /// <summary>
    /// Makes sure a removed worktree's folder is really gone, delegating to
    /// <see cref="WorktreeDirectoryCleaner.EnsureGoneAsync(string, Serilog.ILogger?)"/>.
    /// </summary>
    private Task<bool> EnsureWorktreeDirectoryGoneAsync(string worktreePath)
        => WorktreeDirectoryCleaner.EnsureGoneAsync(worktreePath, _logger);

    /// <summary>
    /// Opens the worktree manager dialog. Logs and returns when a required
    /// dependency is not wired.
    /// </summary>
    [RelayCommand]
    private async Task OpenWorktreeManagerAsync()
    {
        if (_xamlRoot is null || _gitService is null || _repoDiscovery is null
            || _manuallyAddedReposStore is null || BrowseFolderAsync is null)
        {
            _logger.Warning(
                "OpenWorktreeManagerAsync: not wired (xamlRoot={HasRoot} git={HasGit} discovery={HasDisc} store={HasStore} browse={HasBrowse})",
                _xamlRoot is not null,
                _gitService is not null,
                _repoDiscovery is not null,
                _manuallyAddedReposStore is not null,
                BrowseFolderAsync is not null);
            return;
        }

        var browse = BrowseFolderAsync;
        var dialog = new WorktreeManager.WorktreeManagerDialog(
            _gitService,
            _repoDiscovery,
            _manuallyAddedReposStore,
            _dispatcher,
            _logger,
            _toastService,
            sessionPathsProvider: CollectSessionRepoPaths,
            sessionLookup: LookupHostingSessionForWorktree,
            browseFolderAsync: () => browse(null!))
        {
            XamlRoot = _xamlRoot,
            RequestedTheme = (_xamlRoot.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
        };

        await dialog.ShowAsync();
    }

    private IReadOnlyList<string> CollectSessionRepoPaths()
    {
        var list = new List<string>(Sessions.Count);
        foreach (var card in Sessions)
        {
            var raw = card.WorktreePath ?? card.WorkingDirectoryFull;
            if (!string.IsNullOrWhiteSpace(raw)) list.Add(raw);
        }
        return list;
    }

    /// <summary>
    /// When new sessions are added, clears any manually-added repository pin
    /// for their paths so the worktree manager does not show duplicates.
    /// </summary>
    private void AutoClearManuallyAddedForNewSessions(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only added items matter. Removals, resets and moves carry no new paths.
        if (_repoDiscovery is null || e.NewItems is null) return;
        var newPaths = new List<string>();
        foreach (var item in e.NewItems)
        {
            if (item is not SessionCardViewModel card) continue;
            var raw = card.WorktreePath ?? card.WorkingDirectoryFull;
            if (!string.IsNullOrWhiteSpace(raw)) newPaths.Add(raw);
        }
        if (newPaths.Count == 0) return;
        _ = _repoDiscovery.AutoClearForSessionPathsAsync(newPaths);
    }

    /// <summary>
    /// Asks whether to force-remove a worktree that <c>git worktree remove</c>
    /// refused.
    /// </summary>
    private Task<bool> ConfirmForceWorktreeRemovalAsync(
        string worktreePath,
        Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        if (xamlRoot is null) return Task.FromResult(false);

        // The dialog must be shown on the UI thread, so the answer is returned through this
        // completion source.
        var tcs = new TaskCompletionSource<bool>();
        _dispatcher.TryEnqueue(async () =>
        {
            try
            {
                var dlg = new ContentDialog
                {
                    Title = "Worktree has uncommitted changes",
                    Content = $"The worktree at \"{worktreePath}\" could not be removed because it contains " +
                              "uncommitted or untracked files.\n\n" +
                              "Force-remove it? Uncommitted work will be lost.",
                    PrimaryButtonText = "Force remove",
                    CloseButtonText = "Keep worktree",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = xamlRoot,
                    RequestedTheme = (xamlRoot.Content as FrameworkElement)?.ActualTheme
                                    ?? ElementTheme.Default,
                };
                var result = await dlg.ShowAsync();
                tcs.SetResult(result == ContentDialogResult.Primary);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    private void RequestRemoveSession(Guid sessionId)
    {
        // Card-initiated removal does not wait for the result. Errors are not observed here.
        _ = _sessionManager.RemoveAsync(sessionId, TimeSpan.FromSeconds(5));
    }

    private void OnSessionAdded(object? sender, SessionAddedEventArgs e)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var vm = new SessionCardViewModel(e.Session, RequestRemoveSession, _gitService, _settings.ContextMeter, _sessionManager, _dispatcher);

            // Place new sessions at the first free spiral slot; sessions at
            // the origin start searching from (40, 40).
            var occupants = Sessions
                .Select(c => new CardRect(c.X, c.Y, ActiveSkinSize.Width, ActiveSkinSize.Height))
                .ToList();
            // A session still at the origin has no chosen position, so the search starts at 40 by
            // 40 instead of 0 by 0.
            if (e.Session.BoardPosition == BoardPosition.Origin)
            {
                var (freeX, freeY) = CardOverlapResolver.FirstFreeSpiralSlot(
                    (40.0, 40.0),
                    ActiveSkinSize.Width,
                    ActiveSkinSize.Height,
                    _settings.RectangleSpacing,
                    4000,
                    4000,
                    occupants);
                vm.X = freeX;
                vm.Y = freeY;
                _ = _sessionManager.UpdateBoardPositionAsync(
                    e.Session.Id,
                    new BoardPosition(freeX, freeY));
                // Started without being awaited, so placement does not block the dispatcher
                // callback.
                PersistLayoutAsync();
            }
            else
            {
                var (freeX, freeY) = CardOverlapResolver.FirstFreeSpiralSlot(
                    (e.Session.BoardPosition.X, e.Session.BoardPosition.Y),
                    ActiveSkinSize.Width,
                    ActiveSkinSize.Height,
                    _settings.RectangleSpacing,
                    4000,
                    4000,
                    occupants);
                if (freeX != e.Session.BoardPosition.X || freeY != e.Session.BoardPosition.Y)
                {
                    vm.X = freeX;
                    vm.Y = freeY;
                    _ = _sessionManager.UpdateBoardPositionAsync(
                        e.Session.Id,
                        new BoardPosition(freeX, freeY));
                    PersistLayoutAsync();
                }
            }

            // Keep an existing slot number unless another session already holds it.
            if (e.Session.SlotNumber is { } slot and >= 1 and <= 9)
            {
                if (_slotBindings.TryGetValue(slot, out var existing) && existing != e.Session.Id)
                {
                    e.Session.SlotNumber = null;
                    vm.SlotNumber = null;
                    _ = _sessionManager.SetSlotNumberAsync(e.Session.Id, null);
                }
                else
                {
                    _slotBindings[slot] = e.Session.Id;
                }
            }

            vm.PropertyChanged += OnCardPropertyChanged;
            Sessions.Add(vm);
        });
    }

    private void OnSessionRemoved(object? sender, SessionRemovedEventArgs e)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var card = Sessions.FirstOrDefault(c => c.SessionId == e.SessionId);
            if (card is not null)
            {
                // The binding is removed only when it still points at this session, so a slot
                // already reassigned is left alone.
                if (card.SlotNumber is { } removedSlot && _slotBindings.TryGetValue(removedSlot, out var boundId) && boundId == e.SessionId)
                {
                    _slotBindings.Remove(removedSlot);
                }

                // The hover reference is dropped before the card is disposed, so the hover handler
                // never touches a disposed card.
                if (ReferenceEquals(HoveredSession, card)) HoveredSession = null;
                card.PropertyChanged -= OnCardPropertyChanged;
                card.Dispose();
                Sessions.Remove(card);
            }

            // The terminal view and the focus surface are notified even when no card was found.
            FocusViewModel.TerminalView.RemoveSession(e.SessionId);

            FocusViewModel.NotifySessionRemoved(e.SessionId);
        });
    }

    private void OnCardPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not SessionCardViewModel card)
        {
            return;
        }

        if (e.PropertyName == nameof(SessionCardViewModel.ContextTokensTotal))
        {
            OnContextTokensTotalChanged(card.ContextTokensTotal);
            return;
        }

        // Refresh the focus surface's accent when the focused session's accent changes.
        if (e.PropertyName == nameof(SessionCardViewModel.AccentColor)
            && FocusedSession is not null
            && FocusedSession.Id == card.SessionId)
        {
            FocusViewModel.FocusedAccentColor = card.AccentColor;
        }
    }

    private void OnContextTokensTotalChanged(long? total)
    {
        // Keep the cached maximum at least the highest reported total.
        if (total is { } t && t > AnthropicMaxTokens)
        {
            AnthropicMaxTokens = t;
            OnPropertyChanged(nameof(AnthropicMaxTokens));
        }
    }

    private void OnSessionContextCleared(object? sender, SessionContextClearedEventArgs e)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var card = Sessions.FirstOrDefault(c => c.SessionId == e.Session.Id);
            card?.MarkJustCleared();
        });
    }

    private void OnSessionUnseenChanged(object? sender, SessionUnseenChangedEventArgs e)
    {
        // Fire-and-forget persist so the unseen flag survives a restart.
        _ = PersistUnseenChangeAsync();
    }

    private async Task PersistUnseenChangeAsync()
    {
        try
        {
            await _sessionManager.PersistAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "BoardViewModel: failed to persist unseen-marker change");
        }
    }

    /// <summary>
    /// Refreshes the card, notifies the changes view on turn end, recomputes
    /// the live count and performs the one-shot collapse-on-submit.
    /// </summary>
    private void OnSessionStatusChanged(object? sender, SessionStatusChangedEventArgs e)
    {
        _dispatcher.TryEnqueue(() =>
        {
            Sessions.FirstOrDefault(c => c.SessionId == e.Session.Id)?.UpdateFrom(e.Session);

            // The Waiting transition is the turn end that the changes view reacts to.
            if (e.NewStatus == SessionStatus.Waiting)
            {
                FocusViewModel.Changes?.OnTurnEnd(e.Session.Id);
            }

            RecomputeLiveSessionCount();

            // The one-shot flag is consumed only on a foreground Working transition. Remove runs
            // before the focus and setting checks, so the flag is dropped even when no collapse
            // follows.
            if (e.NewStatus == SessionStatus.Working
                && e.Session.BackgroundTaskCount == 0
                && _collapseOnSubmitOnce.Remove(e.Session.Id)
                && FocusedSession is not null
                && e.Session.Id == FocusedSession.Id
                && _settings.AutoCollapseOnWorking)
            {
                CloseFocusCommand.Execute(null);
            }
        });
    }

    private void OnSessionBackgroundWorkChanged(object? sender, SessionBackgroundWorkChangedEventArgs e)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var card = Sessions.FirstOrDefault(c => c.SessionId == e.Session.Id);
            if (card is not null)
            {
                card.BackgroundTaskCount = e.NewCount;
            }
        });
    }

    private void OnSessionResumeFailed(object? sender, SessionResumeFailedEventArgs e)
    {
        _dispatcher.TryEnqueue(() =>
        {
            _toastService?.ShowError("Resume failed", $"{e.SessionName}: {e.Message}");
        });
    }

    private void OnSessionBranchChanged(object? sender, SessionBranchChangedEventArgs e)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var card = Sessions.FirstOrDefault(c => c.SessionId == e.Session.Id);
            card?.UpdateFrom(e.Session);
        });
    }

    /// <summary>
    /// Mirrors the per-session rebind-in-flight state onto the card.
    /// </summary>
    private void OnSessionRebindInFlightChanged(object? sender, SessionRebindInFlightChangedEventArgs e)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var card = Sessions.FirstOrDefault(c => c.SessionId == e.Session.Id);
            if (card is not null)
            {
                card.RebindInFlight = e.InFlight;
            }
        });
    }

    private void OnSnapshotChanged(UsageSnapshot snapshot)
    {
        _dispatcher.TryEnqueue(() =>
        {
            // The flag flips once, on the first fresh snapshot, and never resets.
            if (!snapshot.IsStale && !HasEverHadUsageSnapshot)
            {
                HasEverHadUsageSnapshot = true;
            }
            SessionMeter.IsLoading = false;
            WeekMeter.IsLoading = false;
            // "Updated HH:mm" in local time.
            var lastCheck = string.Empty;
            {
                var lc = snapshot.LastUpdated.ToLocalTime();
                var hhmm = lc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                // Only the week meter shows the last-check time.
                lastCheck = $"Updated {hhmm}";
            }
            SessionMeter.Percent = snapshot.SessionPercent;
            // The percentages are fractions. For example, 0.427 shows as "43 %".
            SessionMeter.TrailingText = $"{(int)Math.Round(snapshot.SessionPercent * 100)} %";
            SessionMeter.Subtitle = QuotaResetFormatter.FormatResetRelative(snapshot.SessionResetAt);
            SessionMeter.IsStale = snapshot.IsStale;

            WeekMeter.Percent = snapshot.WeekPercent;
            WeekMeter.TrailingText = $"{(int)Math.Round(snapshot.WeekPercent * 100)} %";
            WeekMeter.Subtitle = QuotaResetFormatter.FormatResetRelative(snapshot.WeekResetAt);
            WeekMeter.LastCheck = lastCheck;
            WeekMeter.IsStale = snapshot.IsStale;
        });
    }

    public void Dispose()
    {
        _sessionManager.SessionAdded -= OnSessionAdded;
        _sessionManager.SessionRemoved -= OnSessionRemoved;
        _sessionManager.SessionStatusChanged -= OnSessionStatusChanged;
        _sessionManager.SessionBackgroundWorkChanged -= OnSessionBackgroundWorkChanged;
        _sessionManager.SessionContextCleared -= OnSessionContextCleared;
        _sessionManager.SessionBranchChanged -= OnSessionBranchChanged;
        _sessionManager.SessionUnseenChanged -= OnSessionUnseenChanged;
        _sessionManager.SessionResumeFailed -= OnSessionResumeFailed;
        _whatsNewButton?.Dispose();
        WhatsNewPageViewModel?.Dispose();
        foreach (var card in Sessions)
        {
            card.PropertyChanged -= OnCardPropertyChanged;
            card.Dispose();
        }
        if (_usageProbeService is not null)
        {
            _usageProbeService.SnapshotChanged -= OnSnapshotChanged;
        }
        if (_entitlementService is not null)
        {
            _entitlementService.Changed -= OnEntitlementChanged;
        }
        if (ThemeService is not null)
        {
            ThemeService.ThemeChanged -= OnThemeChangedRebroadcast;
        }
        _collapseOnSubmitOnce.Clear();
        FocusViewModel.Dispose();
    }

    partial void OnActiveSkinSizeChanged(Windows.Foundation.Size oldValue, Windows.Foundation.Size newValue)
    {
        // An equal size, or an empty board, needs no reflow. This also covers the first assignment
        // when no cards exist yet.
        if (newValue == oldValue || Sessions.Count == 0) return;
        var occupantsForReflow = Sessions
            .Select(c => (sessionId: c.SessionId, x: c.X, y: c.Y))
            .ToList();
        // The 4000 by 4000 values are the board extent passed to the overlap resolver. The same
        // pair is used at construction and in OnSessionAdded, so all three placements search the
        // same area.
        var reflowed = CardOverlapResolver.ReflowAfterSizeChange(
            occupantsForReflow,
            newValue.Width,
            newValue.Height,
            4000,
            4000,
            _settings.RectangleSpacing);
        // Moved cards are pushed through UpdateBoardPositionAsync, then the
        // layout is persisted once.
        var anyMoved = false;
        // The reflow result is read by index against Sessions, on the assumption that it comes
        // back in the same order as the input list. The session-id check skips any index where
        // that pairing does not hold, so a reordered result moves no card rather than moving the
        // wrong one.
        for (int i = 0; i < reflowed.Count; i++)
        {
            var card = Sessions[i];
            var (sessionId, x, y) = reflowed[i];
            if (sessionId != card.SessionId) continue;
            if (card.X == x && card.Y == y) continue;
            card.X = x;
            card.Y = y;
            _ = _sessionManager.UpdateBoardPositionAsync(card.SessionId, new BoardPosition(x, y));
            anyMoved = true;
        }
        if (anyMoved)
        {
            PersistLayoutAsync();
        }
    }

    partial void OnFocusedSessionChanged(Session? oldValue, Session? newValue)
    {
        // The manager's focused id is kept in sync on every change, including clearing it to null.
        _sessionManager.FocusedSessionId = newValue?.Id;

        if (newValue is null) return;

        // Entering a session's focus marks it seen and selects its card.
        _sessionManager.MarkSeen(newValue.Id);

        var match = Sessions.FirstOrDefault(s => s.SessionId == newValue.Id);
        if (match is not null)
        {
            SelectedSession = match;
        }
    }

    partial void OnHoveredSessionChanged(SessionCardViewModel? oldValue, SessionCardViewModel? newValue)
    {
        // The previous card is un-hovered before the new one is hovered, so at most one card shows
        // hover.
        if (oldValue is not null) oldValue.IsHovered = false;
        if (newValue is not null) newValue.IsHovered = true;
    }
}
