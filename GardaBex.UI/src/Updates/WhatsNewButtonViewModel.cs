using System;
using System.Threading;
using System.Threading.Tasks;

using GardaBex.Core.Updates;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;

using CommunityToolkit.Mvvm.ComponentModel;

using Serilog;

namespace GardaBex.UI.Updates;

/// <summary>
/// View model for the Task Bar's "What's New" button.
///
/// Responsibilities:
/// <list type="bullet">
///   <item>Mirror the Update Service's last check result into observable state.</item>
///   <item>Decide whether to render the button "bright" (an update is available
///         that the user hasn't yet acknowledged) or "dim" (no update, but a
///         check has run).</item>
///   <item>Persist "user has seen this version" so the bright state stops
///         nagging on every launch.</item>
/// </list>
///
/// Bright vs dim disambiguates from the Task Bar's existing
/// <c>WorkState.Waiting</c> visual: Waiting is an amber-fill highlight on the
/// selected button; this is a brighter-white-glyph treatment that applies
/// regardless of selection. The two concepts share the "this button has
/// something to tell the user" idea but must read differently visually, which
/// is why this lives in its own VM rather than as a property on the existing
/// <see cref="TaskBarButtonViewModel"/>.
/// </summary>
public sealed partial class WhatsNewButtonViewModel : ObservableObject, IDisposable
{
    private readonly IUpdateService _updateService;
    private readonly ISettingsStore _settingsStore;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger _logger;

    /// <summary>
    /// Last-observed Settings snapshot. Kept here (rather than re-fetched from
    /// the store on every check) because the "have I seen this version?" check
    /// runs on every update event, and a round-trip to the store would block
    /// the dispatcher. If the user mutates Settings elsewhere, the new value is
    /// pushed in through the <see cref="Settings"/> setter.
    /// </summary>
    private Settings _settings;

    private bool _disposed;

    [ObservableProperty]
    private bool _hasUnseenUpdate;

    [ObservableProperty]
    private bool _isDimmed;

    [ObservableProperty]
    private bool _isAvailable;

    [ObservableProperty]
    private string _tooltip = "What's New";

    public WhatsNewButtonViewModel(
        IUpdateService updateService,
        ISettingsStore settingsStore,
        IDispatcher dispatcher,
        Settings initialSettings,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(updateService);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(initialSettings);
        ArgumentNullException.ThrowIfNull(logger);

        _updateService = updateService;
        _settingsStore = settingsStore;
        _dispatcher = dispatcher;
        _settings = initialSettings;
        _logger = logger;

        _updateService.UpdateAvailable += OnUpdateAvailable;
        _updateService.CheckCompleted += OnCheckCompleted;

        // Initial recompute picks up a check that already completed before the
        // VM was constructed.
        Recompute();
    }

    /// <summary>
    /// Update the settings snapshot used for the "seen?" check. Called by the
    /// App's settings observer when the user changes Settings or when the
    /// "Mark seen" path persists a new LastSeenAdvertisedVersion.
    /// </summary>
    public Settings Settings
    {
        get => _settings;
        set
        {
            _settings = value;
            Recompute();
        }
    }

    /// <summary>
    /// Acknowledge the most recently advertised version: set
    /// <c>LastSeenAdvertisedVersion = advertised.Version</c> and persist
    /// through <see cref="ISettingsStore.UpdateAsync"/>.
    ///
    /// Best-effort. If the store rejects the write, the in-memory snapshot
    /// still flips so the UI clears; the failure is logged.
    /// </summary>
    public async Task MarkSeenAsync(CancellationToken ct = default)
    {
        // Returns without any change unless the last check advertised a version; acknowledging
        // only ever records a version the service actually offered.
        var lastResult = _updateService.LastCheckResult;
        if (lastResult is not UpdateCheckResult.UpdateAvailable advertised)
        {
            return;
        }

        // Ordinal comparison matches Recompute, so a version marked seen here is exactly the one
        // Recompute treats as seen. Re-marking the same version skips the store write.
        if (string.Equals(_settings.LastSeenAdvertisedVersion, advertised.Version, StringComparison.Ordinal))
        {
            return;
        }

        // The snapshot flips before the store is touched, so the button clears even when
        // persistence fails or no store was supplied.
        _settings = _settings with { LastSeenAdvertisedVersion = advertised.Version };
        // Recompute sets observable properties, so it is queued on the dispatcher rather than run
        // from whatever thread called this method.
        _dispatcher.TryEnqueue(() => Recompute());

        // The constructor does not require a store; with none, acknowledgement lasts only for this
        // instance's lifetime.
        if (_settingsStore is not null)
        {
            try
            {
                var refreshed = await _settingsStore
                    .UpdateAsync(s => s with { LastSeenAdvertisedVersion = advertised.Version }, ct)
                    .ConfigureAwait(false);
                // After ConfigureAwait(false) this runs off the dispatcher, and no Recompute
                // follows, so the UI keeps reflecting the earlier in-memory snapshot until the
                // next event or Settings assignment.
                _settings = refreshed;
            }
            catch (Exception e)
            {
                _logger.Warning(e,
                    "WhatsNewButton: failed to persist LastSeenAdvertisedVersion={Version}",
                    advertised.Version);
            }
        }
    }

    /// <summary>
    /// Both handlers ignore their payload and re-read the service's current state, so events that
    /// arrive late or out of order still settle on the latest result.
    /// </summary>
    private void OnUpdateAvailable(object? sender, UpdateAvailableEventArgs e)
    {
        _dispatcher.TryEnqueue(() => Recompute());
    }

    private void OnCheckCompleted(object? sender, UpdateCheckResult result)
    {
        _dispatcher.TryEnqueue(() => Recompute());
    }

    private void Recompute()
    {
        // IsAvailable is set independently of the check result, so every branch below still runs
        // when the service reports not installed.
        IsAvailable = _updateService.IsInstalled;

        switch (_updateService.LastCheckResult)
        {
            case UpdateCheckResult.UpdateAvailable advertised:
                HasUnseenUpdate = !string.Equals(
                    _settings.LastSeenAdvertisedVersion,
                    advertised.Version,
                    StringComparison.Ordinal);
                IsDimmed = false;
                // Once the version is seen, the tooltip drops the call to action but still names
                // the version.
                Tooltip = HasUnseenUpdate
                    ? $"v{advertised.Version} available — click for details"
                    : $"v{advertised.Version} available";
                break;

            // A failed check clears the bright state even when an earlier check advertised an
            // unseen version.
            case UpdateCheckResult.Failed f:
                HasUnseenUpdate = false;
                IsDimmed = true;
                Tooltip = BuildFailureTooltip(f.Message, _updateService.LastCheckedUtc);
                break;

            case UpdateCheckResult.UpToDate:
                HasUnseenUpdate = false;
                IsDimmed = false;
                // With no recorded check time, the plain label is shown instead of a "checked"
                // phrase.
                Tooltip = _updateService.LastCheckedUtc is { } checkedAt
                    ? $"You're up to date · checked {FormatRelative(checkedAt)}"
                    : "What's New";
                break;

            case UpdateCheckResult.Never:
            default:
                HasUnseenUpdate = false;
                IsDimmed = false;
                Tooltip = "What's New";
                break;
        }
    }

    private static string BuildFailureTooltip(string message, DateTimeOffset? lastCheckedUtc)
    {
        var lastCheckedText = lastCheckedUtc is { } checkedAt
            ? FormatRelative(checkedAt)
            : "never";
        return $"Couldn't reach the update feed (last checked {lastCheckedText}): {message}";
    }

    /// <summary>
    /// Values are truncated, not rounded: an age of 59 s gives "just now", 119 s gives "1 min ago",
    /// 90 min gives "1 h ago", and 50 h gives "2 d ago". A timestamp in the future gives a negative
    /// age, which reads as "just now". The text is computed once per Recompute, so it goes stale
    /// until the next event.
    /// </summary>
    private static string FormatRelative(DateTimeOffset when)
    {
        var age = DateTimeOffset.UtcNow - when.ToUniversalTime();

        if (age.TotalSeconds < 60)
        {
            return "just now";
        }

        if (age.TotalMinutes < 60)
        {
            return $"{(int)age.TotalMinutes} min ago";
        }

        if (age.TotalHours < 24)
        {
            return $"{(int)age.TotalHours} h ago";
        }

        return $"{(int)age.TotalDays} d ago";
    }

    public void Dispose()
    {
        // Makes Dispose idempotent, so a second call does not unsubscribe again.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _updateService.UpdateAvailable -= OnUpdateAvailable;
        _updateService.CheckCompleted -= OnCheckCompleted;
    }
}
