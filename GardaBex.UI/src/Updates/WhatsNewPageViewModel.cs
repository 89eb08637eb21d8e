using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using GardaBex.Core.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Data;
using Serilog;

namespace GardaBex.UI.Updates;

/// <summary>
/// ViewModel for the in-content "What's new" page, hosted on its own
/// right-pane tab. State machine for the action button
/// (Update now → Downloading… → Restart to apply) with two content
/// blocks side by side (advertised vs. running).
///
/// Action callbacks for Back-to-Terminal, Restart-to-apply, and Update-channel
/// switching are constructor-injected (the latter two as delegates because they
/// only become meaningful once shell-level wiring exists). The VM subscribes to
/// <c>CheckCompleted</c> on the update service and refreshes the page in place.
/// </summary>
public sealed partial class WhatsNewPageViewModel : ObservableObject, IDisposable
{
    // Released-channel canonical URLs. The toggle reads the current user-set
    // feed URL on page open and compares it against these two well-known
    // channel endpoints — anything else counts as "custom" and disables the
    // toggle with an explanatory hint.
    public const string StableChannelUrl = "https://updates.example/updates/";
    public const string PrereleaseChannelUrl = "https://updates.example/updates-prerelease/";
    private readonly IUpdateService _updateService;
    private readonly IDispatcher _dispatcher;
    private readonly Action _requestClose;
    private readonly Action? _requestRestartForUpdate;
    private readonly Func<string>? _getFeedUrl;
    private readonly Func<string, Task>? _setFeedUrl;
    private readonly ILogger _logger;
    private bool _disposed;

    private enum PrimaryButtonState
    {
        UpdateNow,
        Downloading,
        RestartToApply,
        Retry,
    }

    private PrimaryButtonState _primaryState;

    [ObservableProperty]
    private string advertisedVersionLabel = "";

    [ObservableProperty]
    private string advertisedVersionNotesHtml = "";

    [ObservableProperty]
    private bool advertisedVersionHeaderVisible;

    [ObservableProperty]
    private string runningVersionLabel = "";

    [ObservableProperty]
    private string runningVersionNotesHtml = "";

    [ObservableProperty]
    private string lastCheckedRelative = "never";

    [ObservableProperty]
    private string lastCheckResultText = "";

    [ObservableProperty]
    private string primaryButtonCaption = "Update now";

    [ObservableProperty]
    private bool primaryButtonProgressVisible;

    [ObservableProperty]
    private double primaryButtonProgressValue;

    [ObservableProperty]
    private string inlineErrorText = "";

    /// <summary>
    /// True when the active feed URL points at the prerelease
    /// released-channel canonical. The toggle adapts in two ways: ON state
    /// follows this bool, and <see cref="IsChannelToggleEnabled"/> greys out
    /// when the URL is anything else (custom dev feed, lab override) — flipping
    /// would be a silent no-op against a feed the user didn't expect us to touch.
    /// </summary>
    [ObservableProperty]
    private bool isPrereleaseChannel;

    [ObservableProperty]
    private bool isChannelToggleEnabled = true;

    [ObservableProperty]
    private string channelToggleHint = "";

    public WhatsNewPageViewModel(
        IUpdateService updateService,
        IDispatcher dispatcher,
        Action requestClose,
        Action? requestRestartForUpdate,
        ILogger logger,
        Func<string>? getFeedUrl = null,
        Func<string, Task>? setFeedUrl = null)
    {
        ArgumentNullException.ThrowIfNull(updateService);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(requestClose);
        ArgumentNullException.ThrowIfNull(logger);

        _updateService = updateService;
        _dispatcher = dispatcher;
        _requestClose = requestClose;
        _requestRestartForUpdate = requestRestartForUpdate;
        _getFeedUrl = getFeedUrl;
        _setFeedUrl = setFeedUrl;
        _logger = logger;

        // The subscription is made before the first Refresh so that no completed check is missed.
        // Dispose removes it so the service does not keep this view model alive.
        _updateService.CheckCompleted += OnCheckCompleted;
        // Both calls run synchronously on the constructing thread. The page therefore shows the
        // service's current state before any check completes.
        Refresh();
        SyncChannelToggleFromCurrentUrl();
    }

    [RelayCommand]
    private void Back()
    {
        _requestClose();
    }

    /// <summary>
    /// User flipped the channel toggle. Persists the target URL through the
    /// injected feed-URL setter, then triggers an out-of-cycle check so the
    /// user sees fresh state immediately instead of waiting for the next
    /// polling tick. Errors restore the previous toggle position and surface
    /// inline.
    /// </summary>
    public async Task SetChannelAsync(bool prerelease)
    {
        // Without both feed delegates the toggle cannot read or persist a channel. A flip is then
        // ignored and no check runs.
        if (_getFeedUrl is null || _setFeedUrl is null)
        {
            return;
        }

        string targetUrl = prerelease ? PrereleaseChannelUrl : StableChannelUrl;

        // Coalesce no-op flips: if the URL is already the target, just sync
        // the toggle bool to it and skip the persist + check round-trip.
        if (string.Equals(_getFeedUrl(), targetUrl, StringComparison.Ordinal))
        {
            IsPrereleaseChannel = prerelease;
            return;
        }

        try
        {
            // ConfigureAwait(false) means the code below may run off the UI thread. That is why
            // every property write after this point goes through the dispatcher.
            await _setFeedUrl(targetUrl).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "WhatsNewPage: switching update channel failed");
            _dispatcher.TryEnqueue(() =>
            {
                InlineErrorText = "Could not switch channel: " + ex.Message;
                // The toggle is re-read from whatever URL is stored now, not reset to the old
                // bool. The toggle then matches the feed even if the setter wrote part of its
                // change before it threw.
                SyncChannelToggleFromCurrentUrl();
            });
            return;
        }

        // The bool is only set after the setter succeeds. A failed persist therefore never leaves
        // the toggle showing a channel that was not saved.
        _dispatcher.TryEnqueue(() =>
        {
            IsPrereleaseChannel = prerelease;
            InlineErrorText = "";
        });

        // Fire an out-of-cycle check so the user sees the new channel's view
        // immediately rather than waiting for the next polling tick.
        try
        {
            // A failure here leaves the new channel in place. Only the inline error is set, and
            // the toggle is not rolled back.
            await _updateService.CheckForUpdateAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Channel switch already persisted; surface check failure inline
            // but don't undo the toggle.
            _logger.Warning(ex, "WhatsNewPage: post-channel-switch check failed");
            _dispatcher.TryEnqueue(() => InlineErrorText = ex.Message);
        }
    }

    /// <summary>
    /// Reflects the active feed URL into the toggle bool. Called from the
    /// constructor on first page-open and from <see cref="SetChannelAsync"/>
    /// when persisting the new URL fails, so the toggle falls back to whatever
    /// the user had before (rather than displaying an inconsistent state).
    /// </summary>
    private void SyncChannelToggleFromCurrentUrl()
    {
        // A missing getter counts as an empty URL, which lands in the disabled "Updates disabled"
        // branch.
        string url = _getFeedUrl?.Invoke() ?? "";
        if (string.Equals(url, PrereleaseChannelUrl, StringComparison.Ordinal))
        {
            IsPrereleaseChannel = true;
            IsChannelToggleEnabled = true;
            ChannelToggleHint = "";
        }
        else if (string.Equals(url, StableChannelUrl, StringComparison.Ordinal))
        {
            IsPrereleaseChannel = false;
            IsChannelToggleEnabled = true;
            ChannelToggleHint = "";
        }
        else
        {
            // Empty or custom dev URL — disable the toggle so the user doesn't
            // believe their flip took effect against a custom feed. The hint
            // explains why so the explicit "custom dev feed" path stays
            // intentional rather than feeling broken.
            IsPrereleaseChannel = false;
            IsChannelToggleEnabled = false;
            ChannelToggleHint = string.IsNullOrEmpty(url)
                ? "Updates disabled — set a feed URL in Settings to use this toggle."
                : "Custom feed URL set in Settings — clear it there to use this toggle.";
        }
    }

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        try
        {
            await _updateService.CheckForUpdateAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "WhatsNewPage: CheckNow threw");
            _dispatcher.TryEnqueue(() => InlineErrorText = ex.Message);
        }
    }

    [RelayCommand]
    private async Task PrimaryButtonAsync()
    {
        switch (_primaryState)
        {
            case PrimaryButtonState.UpdateNow:
            case PrimaryButtonState.Retry:
                // Retry runs the same download path as UpdateNow. A failed apply also lands in
                // Retry, so the next press downloads again rather than retrying the restart.
                await DownloadAsync().ConfigureAwait(false);
                break;
            case PrimaryButtonState.RestartToApply:
                try
                {
                    // When the shell provides a restart callback, ApplyAndRestartAsync is never
                    // called from here.
                    if (_requestRestartForUpdate is not null)
                    {
                        // Delegate to the shell so it can close its own
                        // windows and sessions before the update is applied.
                        _requestRestartForUpdate();
                    }
                    else
                    {
                        await _updateService.ApplyAndRestartAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "WhatsNewPage: ApplyAndRestart failed");
                    _dispatcher.TryEnqueue(() =>
                    {
                        InlineErrorText = "Apply failed: " + ex.Message;
                        SetPrimaryState(PrimaryButtonState.Retry);
                    });
                }
                break;
        }
    }

    private async Task DownloadAsync()
    {
        // The Downloading state is only queued, so _primaryState can still read UpdateNow until
        // the dispatcher runs. A second press in that window would start a second download.
        _dispatcher.TryEnqueue(() =>
        {
            InlineErrorText = "";
            PrimaryButtonProgressValue = 0;
            PrimaryButtonProgressVisible = true;
            SetPrimaryState(PrimaryButtonState.Downloading);
        });

        // Progress<int> reports on the context captured when it is created. Each value is still
        // queued through the dispatcher so the property is written on the UI thread.
        IProgress<int> progress = new Progress<int>(p =>
        {
            _dispatcher.TryEnqueue(() => PrimaryButtonProgressValue = p);
        });

        try
        {
            await _updateService.DownloadStagedAsync(progress, CancellationToken.None).ConfigureAwait(false);
            // Only a download that completes without throwing moves the button to RestartToApply.
            _dispatcher.TryEnqueue(() =>
            {
                PrimaryButtonProgressVisible = false;
                SetPrimaryState(PrimaryButtonState.RestartToApply);
            });
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "WhatsNewPage: DownloadStaged failed");
            _dispatcher.TryEnqueue(() =>
            {
                PrimaryButtonProgressVisible = false;
                InlineErrorText = "Download failed: " + ex.Message;
                SetPrimaryState(PrimaryButtonState.Retry);
            });
        }
    }

    private void SetPrimaryState(PrimaryButtonState state)
    {
        _primaryState = state;
        // The default arm falls back to the "Update now" caption. _primaryState still keeps the
        // value that was passed in.
        PrimaryButtonCaption = state switch
        {
            PrimaryButtonState.UpdateNow => "Update now",
            PrimaryButtonState.Downloading => "Downloading…",
            PrimaryButtonState.RestartToApply => "Restart to apply",
            PrimaryButtonState.Retry => "Retry",
            _ => "Update now",
        };
    }

    private void OnCheckCompleted(object? sender, UpdateCheckResult result)
    {
        // CheckCompleted may be raised on any thread, so Refresh is queued to the dispatcher.
        _dispatcher.TryEnqueue(Refresh);
    }

    private void Refresh()
    {
        RunningVersionLabel = $"You're running v{_updateService.CurrentVersion}";
        RunningVersionNotesHtml = _updateService.CurrentVersionNotesHtml;

        // Only UpdateAvailable fills the advertised block. Every other result, including Failed,
        // clears it.
        if (_updateService.LastCheckResult is UpdateCheckResult.UpdateAvailable available)
        {
            AdvertisedVersionHeaderVisible = true;
            AdvertisedVersionLabel = $"v{available.Version} available";
            AdvertisedVersionNotesHtml = _updateService.AdvertisedVersionNotesHtml;

            // Reset the button state when a new update is advertised — but
            // don't disturb in-flight Downloading/RestartToApply states.
            if (_primaryState is PrimaryButtonState.UpdateNow or PrimaryButtonState.Retry
                && string.IsNullOrEmpty(InlineErrorText))
            {
                SetPrimaryState(PrimaryButtonState.UpdateNow);
            }
        }
        else
        {
            AdvertisedVersionHeaderVisible = false;
            AdvertisedVersionLabel = "";
            AdvertisedVersionNotesHtml = "";
        }

        // A null timestamp shows "never", the same as the field's initial value.
        if (_updateService.LastCheckedUtc is { } lastChecked)
        {
            LastCheckedRelative = FormatRelative(lastChecked);
        }
        else
        {
            LastCheckedRelative = "never";
        }

        LastCheckResultText = _updateService.LastCheckResult switch
        {
            UpdateCheckResult.Never => "",
            UpdateCheckResult.UpToDate => "You're up to date.",
            UpdateCheckResult.UpdateAvailable a => $"v{a.Version} available.",
            UpdateCheckResult.Failed f => "Last check failed: " + f.Message,
            _ => "",
        };
    }

    private static string FormatRelative(DateTimeOffset when)
    {
        // Subtracting in UTC keeps the delta independent of the offset the service stored. Each
        // bucket truncates, so 59.9 s gives "just now", 119 s gives "1 min ago", 23.9 h gives "23
        // h ago" and 50 h gives "2 d ago". A timestamp in the future gives a negative delta, which
        // also reads as "just now".
        TimeSpan delta = DateTimeOffset.UtcNow - when.ToUniversalTime();
        if (delta.TotalSeconds < 60)
        {
            return "just now";
        }

        if (delta.TotalMinutes < 60)
        {
            return $"{(int)delta.TotalMinutes} min ago";
        }

        if (delta.TotalHours < 24)
        {
            return $"{(int)delta.TotalHours} h ago";
        }

        return $"{(int)delta.TotalDays} d ago";
    }

    public void Dispose()
    {
        // Dispose is idempotent, so a second call does not try to unsubscribe again.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _updateService.CheckCompleted -= OnCheckCompleted;
    }
}
