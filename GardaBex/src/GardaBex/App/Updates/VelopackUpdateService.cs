using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;
using GardaBex.Core.Updates;
using Serilog;
using Velopack;
using Velopack.Sources;

namespace GardaBex.App.Updates;

/// <summary>
/// Velopack-backed implementation of <see cref="IUpdateService"/>.
/// Wraps <see cref="UpdateManager"/> over a feed URL.
/// <para>
/// Failure-backoff: after three consecutive feed check failures, the auto-check
/// cadence switches from 1 h to 4 h. Successes reset the counter immediately.
/// Dev mode: when the app is not installed (e.g. running from <c>dotnet run</c>),
/// <see cref="CheckForUpdateAsync"/> logs an Info warning and no-ops cleanly.
/// </para>
/// </summary>
public sealed class VelopackUpdateService : IUpdateService, IDisposable
{
    private const int FailureBackoffThreshold = 3;

    private readonly Func<string> _getFeedUrl;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private UpdateManager? _manager;
    private string? _builtFeedUrl;
    private CancellationTokenSource? _autoCheckCts;
    private Task? _autoCheckTask;
    private int _consecutiveFailures;
    private string? _lastEventVersion;
    private volatile bool _devModeWarningLogged;
    private string _advertisedNotesHtml = "";
    // Debug-only mock. Kept here (not Core) because it's a App-layer / distribution
    // concern and Core has no opinion on whether the updater is real, dev, or mocked.
    private string? _currentVersionNotesHtml;
    private const string MockAdvertisedVersion = "99.99.0";

    /// <summary>
    /// When true, the update service serves a fabricated <c>99.99.0</c> advertisement
    /// and rich HTML release notes without touching the network. Useful for previewing the
    /// <c>/whatsnew</c> page and the Settings update-row + toast affordances without
    /// polluting the AppData cache because the apply path is blocked.
    /// </summary>
    public static bool IsMockUpdatesMode { get; } =
        false;

    public VelopackUpdateService(Func<string> getFeedUrl, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(getFeedUrl);
        ArgumentNullException.ThrowIfNull(logger);

        _getFeedUrl = getFeedUrl;
        _logger = logger.ForContext<VelopackUpdateService>();

        if (IsMockUpdatesMode)
        {
            _logger.Warning("Velopack DEV MOCK (Debug build): serving fabricated update data; apply path is BLOCKED.");
            _advertisedNotesHtml = MockReleaseNotes.AdvertisedHtml;
            _currentVersionNotesHtml = MockReleaseNotes.CurrentHtml;
            // Preset so the Settings row shows an available update before any check has run.
            LastCheckResult = new UpdateCheckResult.UpdateAvailable(MockAdvertisedVersion);
            LastCheckedUtc = DateTimeOffset.UtcNow;
        }
    }

    /// <inheritdoc />
    public SemanticVersionRecord CurrentVersion { get; } =
        SemanticVersionRecord.FromEntryAssembly();

    /// <inheritdoc />
    public UpdateCheckResult LastCheckResult { get; private set; } = UpdateCheckResult.NeverChecked;

    /// <inheritdoc />
    public DateTimeOffset? LastCheckedUtc { get; private set; }

    /// <inheritdoc />
    public bool IsInstalled
    {
        get
        {
            // Mock mode reports installed so update UI that is gated on IsInstalled stays visible.
            if (IsMockUpdatesMode) return true;
            var url = _getFeedUrl();
            if (string.IsNullOrWhiteSpace(url)) return false;

            try
            {
                var mgr = GetOrCreateManager(url);
                return mgr.IsInstalled;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <inheritdoc />
    public event EventHandler<UpdateAvailableEventArgs>? UpdateAvailable;

    /// <inheritdoc />
    public event EventHandler<UpdateCheckResult>? CheckCompleted;

    /// <inheritdoc />
    /// <remarks>
    /// Reads the <c>&lt;releaseNotes&gt;</c> element from the .nuspec of the installed
    /// full package in the <c>packages</c> directory, then renders the raw
    /// markdown/text to a minimal HTML body with a small inline conversion (lists,
    /// paragraphs). The result is cached; a missing package or a read failure
    /// returns <see cref="string.Empty"/>.
    /// </remarks>
    public string CurrentVersionNotesHtml
    {
        get
        {
            // The mock notes are preset in the constructor; otherwise the first read fills the
            // cache, and an empty result is cached too, so a failed read is never retried.
            if (_currentVersionNotesHtml is not null) return _currentVersionNotesHtml;
            var notes = TryReadInstalledNotesHtml();
            _currentVersionNotesHtml = notes;
            return notes;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Caches the release notes HTML from the most recent
    /// <see cref="UpdateManager.CheckForUpdatesAsync"/> result. Set to
    /// <see cref="string.Empty"/> on a "no update" check.
    /// </remarks>
    public string AdvertisedVersionNotesHtml => _advertisedNotesHtml;

    /// <inheritdoc />
    public async Task CheckForUpdateAsync(CancellationToken ct)
    {
        if (IsMockUpdatesMode)
        {
            // Brief synthetic delay so the "Checking..." spinner is briefly visible
            // but the user isn't waiting on a network call.
            await Task.Delay(400, ct).ConfigureAwait(false);
            SetState(DateTimeOffset.UtcNow, new UpdateCheckResult.UpdateAvailable(MockAdvertisedVersion));
            UpdateAvailable?.Invoke(this, new UpdateAvailableEventArgs(MockAdvertisedVersion));
            return;
        }

        var url = _getFeedUrl();
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        UpdateManager mgr;
        try
        {
            mgr = GetOrCreateManager(url);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warning(ex, "Velopack: failed to construct UpdateManager for feed {Url}", url);
            SetState(DateTimeOffset.UtcNow, new UpdateCheckResult.Failed(ex.Message));
            // Constructor failures count toward the backoff too, so a malformed feed URL stays
            // quiet after three tries and is then retried every 4 h.
            _consecutiveFailures++;
            return;
        }

        // Not installed means there is no local package store to update, so the call returns
        // without SetState: LastCheckResult stays as it was and the failure count is untouched.
        // The Information log is written once per service instance.
        if (!mgr.IsInstalled)
        {
            // Dev mode: running from dotnet run, no Setup.exe.
            if (!_devModeWarningLogged)
            {
                _logger.Information("Velopack: application is not running from an installed Setup.exe; update checks will be skipped.");
                _devModeWarningLogged = true;
            }
            return;
        }

        try
        {
            var updateInfo = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (updateInfo is null)
            {
                // Cleared so notes from an earlier advertisement are not shown once the installed
                // version is current.
                _advertisedNotesHtml = "";
                SetState(DateTimeOffset.UtcNow, UpdateCheckResult.Current);
                _consecutiveFailures = 0;
                return;
            }

            var version = updateInfo.TargetFullRelease.Version.ToString();
            _advertisedNotesHtml = updateInfo.TargetFullRelease.NotesHTML ?? "";
            SetState(DateTimeOffset.UtcNow, new UpdateCheckResult.UpdateAvailable(version));
            _consecutiveFailures = 0;

            // Only fire the event when the version changes — avoids spamming the
            // subscriber on every 1h auto-poll for the same update.
            if (!string.Equals(_lastEventVersion, version, StringComparison.Ordinal))
            {
                _lastEventVersion = version;
                // Subscriber exceptions are logged instead of propagated; otherwise a faulty
                // handler would fall into the outer catch and be counted as a feed failure.
                try { UpdateAvailable?.Invoke(this, new UpdateAvailableEventArgs(version)); }
                catch (Exception ex) { _logger.Warning(ex, "Velopack: UpdateAvailable handler threw"); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Velopack: CheckForUpdates failed");
            SetState(DateTimeOffset.UtcNow, new UpdateCheckResult.Failed(ex.Message));
            _consecutiveFailures++;
        }
    }

    /// <summary>
    /// Looks for the <c>*-full.nupkg</c> matching the running version in the
    /// <c>packages/</c> dir beside the app directory, falling back to the most
    /// recently written full package, and renders its release notes. Returns
    /// <see cref="string.Empty"/> when no package or notes are found or reading fails.
    /// </summary>
    private string TryReadInstalledNotesHtml()
    {
        try
        {
            // TrimEnd removes the trailing separator, so GetParent gives the directory one level
            // above the app folder, not the app folder itself. For example, C:\X\current\ gives
            // C:\X, and the packages are looked for in C:\X\packages.
            var parentDir = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName;
            if (parentDir is null) return "";
            var packagesDir = Path.Combine(parentDir,
                "packages");
            if (!Directory.Exists(packagesDir)) return "";

            // For example, version 1.3.0 gives the pattern *-1.3.0-full.nupkg. When no name
            // matches, the newest full package by write time is used, which may belong to a
            // different version.
            var expectedPackage = $"*-{CurrentVersion}-full.nupkg";
            var candidate = Directory.EnumerateFiles(packagesDir, expectedPackage,
                SearchOption.TopDirectoryOnly).FirstOrDefault()
                ?? Directory.EnumerateFiles(packagesDir, "*-full.nupkg", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();

            if (candidate is null) return "";

            // A .nupkg is a ZIP with a .nuspec containing <releaseNotes>.
            using var zip = ZipFile.OpenRead(candidate);
            var nuspec = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase));
            if (nuspec is null) return "";
            using var stream = nuspec.Open();
            var doc = XDocument.Load(stream);
            // Matched by LocalName so the nuspec XML namespace, which varies between schema
            // versions, does not matter.
            var notesElement = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "releaseNotes");
            var notesText = notesElement?.Value ?? "";
            if (string.IsNullOrWhiteSpace(notesText)) return "";
            return RenderMarkdownToHtml(notesText);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Velopack: reading installed-version release notes failed; returning empty");
            return "";
        }
    }

    /// <summary>
    /// Minimal markdown-to-HTML renderer for the local notes display. Handles
    /// the subset of markdown the recap-style notes use:
    /// - bulleted lists (<c>-</c> or <c>*</c>)
    /// - paragraphs (blank-line separated)
    /// - angle brackets / ampersands HTML-escaped
    /// Anything more exotic is rendered as paragraph text without inline formatting.
    /// </summary>
    private static string RenderMarkdownToHtml(string markdown)
    {
        var sb = new StringBuilder();
        // CRLF is normalised first so TrimEnd and the "- " prefix checks behave the same for
        // Windows and Unix line endings.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var inList = false;
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                if (inList) { sb.AppendLine("</ul>"); inList = false; }
                continue;
            }

            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                if (!inList) { sb.AppendLine("<ul>"); inList = true; }
                // Only the text after the two-character bullet marker is encoded; indented bullets
                // do not start with "- " and become paragraphs.
                sb.Append("<li>").Append(WebUtility.HtmlEncode(line[2..])).AppendLine("</li>");
                continue;
            }

            // Any non-bullet line closes an open list, so <ul> is always balanced, and the final
            // check after the loop closes a list that runs to the end.
            if (inList) { sb.AppendLine("</ul>"); inList = false; }
            sb.Append("<p>").Append(WebUtility.HtmlEncode(line)).AppendLine("</p>");
        }
        if (inList) sb.AppendLine("</ul>");
        return sb.ToString();
    }

    /// <inheritdoc />
    public async Task DownloadStagedAsync(IProgress<int>? progress, CancellationToken ct)
    {
        if (IsMockUpdatesMode)
        {
            // Synthesize 0..100 progress over ~1.6s so the wizard's progress bar
            // actually moves on UI-preview. No real bytes downloaded.
            for (var p = 0; p <= 100; p += 5)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(p);
                await Task.Delay(80, ct).ConfigureAwait(false);
            }
            return;
        }

        var url = _getFeedUrl();
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        var mgr = GetOrCreateManager(url);
        if (!mgr.IsInstalled)
        {
            return;
        }

        // The feed is queried again instead of reusing the last check, so the download targets
        // whatever the feed advertises right now. A null result, meaning already current, does
        // nothing.
        var info = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
        if (info is null)
        {
            return;
        }

        // Adapts IProgress to the Action<int> callback that Velopack expects; no callback is
        // passed when there is no progress sink.
        Action<int>? onProgress = progress is null
            ? null
            : (Action<int>)(p => progress.Report(p));

        await mgr.DownloadUpdatesAsync(info, onProgress, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Calls <c>DownloadUpdatesAsync</c> then
    /// <c>WaitExitThenApplyUpdates</c> with <c>silent: false, restart: true</c>
    /// and no restart arguments.
    /// </remarks>
    public async Task ApplyAndRestartAsync(CancellationToken ct)
    {
        if (IsMockUpdatesMode)
        {
            // Hard block on the apply path. Falling through would call
            // WaitExitThenApplyUpdates with silent:false,restart:true and exit
            // the running mock — exactly the wrong behavior in a preview harness.
            // Log loudly so a misconfigured call site is visible in the Dev log.
            _logger.Warning("Velopack DEV MOCK: ApplyAndRestartAsync intercepted — no install performed, app stays alive.");
            await Task.Delay(150, ct).ConfigureAwait(false);
            return;
        }

        var url = _getFeedUrl();
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        var mgr = GetOrCreateManager(url);
        if (!mgr.IsInstalled)
        {
            return; // Dev mode — no-op.
        }

        var info = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
        if (info is null)
        {
            return;
        }

        // Downloading again is required here because apply needs the package present locally;
        // DownloadStagedAsync may not have run, or may have fetched an older target.
        await mgr.DownloadUpdatesAsync(info, progress: null, ct).ConfigureAwait(false);
        // The updater waits for this process to exit, applies the update and relaunches with no
        // arguments; the caller is expected to shut the app down afterwards.
        mgr.WaitExitThenApplyUpdates(
                info.TargetFullRelease,
                silent: false,
                restart: true,
                restartArgs: Array.Empty<string>());
    }

    /// <inheritdoc />
    /// <remarks>
    /// Runs the first check 5 s after call (give the shell + tray icon time to
    /// finish initializing before hitting the network); subsequent checks at
    /// 1-hour cadence normally, 4-hour cadence after three consecutive feed-check
    /// failures. Success resets to 1-hour cadence.
    /// </remarks>
    public void StartAutoCheck()
    {
        CancellationToken token;
        lock (_gate)
        {
            if (_autoCheckCts is not null)
            {
                return;
            }
            _autoCheckCts = new CancellationTokenSource();
            token = _autoCheckCts.Token;
            // Created under the lock so two concurrent StartAutoCheck calls cannot both start a
            // loop; the token is captured before Task.Run so the loop never reads the field after
            // StopAutoCheck nulls it.
            _autoCheckTask = Task.Run(() => AutoCheckLoopAsync(token));
        }
    }

    /// <inheritdoc />
    public void StopAutoCheck()
    {
        CancellationTokenSource? cts;
        Task? task;
        lock (_gate)
        {
            // Fields are swapped out under the lock and the cancel/wait runs outside it, because
            // the loop may be inside GetOrCreateManager, which takes the same lock; waiting while
            // holding it could deadlock for the full 5 s.
            cts = _autoCheckCts;
            task = _autoCheckTask;
            _autoCheckCts = null;
            _autoCheckTask = null;
        }

        if (cts is null) return;

        try { cts.Cancel(); }
        catch (ObjectDisposedException) { /* already disposed — proceed */ }

        try
        {
            // A bounded wait: a check stuck in CheckForUpdatesAsync, which takes no token, would
            // otherwise block Dispose indefinitely. After a timeout the CTS is still disposed
            // while the loop may continue running.
            if (task is not null && !task.Wait(TimeSpan.FromSeconds(5)))
            {
                _logger.Warning("Velopack: auto-check loop did not exit within 5s");
            }
        }
        catch (AggregateException) { /* task cancelled — expected */ }
        finally { cts.Dispose(); }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        StopAutoCheck();
    }

    // ───────────────────────── Helpers ─────────────────────────

    private UpdateManager GetOrCreateManager(string url)
    {
        lock (_gate)
        {
            // The manager is rebuilt only when the feed URL string changes (ordinal), so a
            // settings change takes effect on the next call without a restart, and repeated calls
            // with the same URL reuse one instance.
            if (_manager is not null && string.Equals(_builtFeedUrl, url, StringComparison.Ordinal))
            {
                return _manager;
            }

            _manager = new UpdateManager(url);
            _builtFeedUrl = url;
            return _manager;
        }
    }

    private void SetState(DateTimeOffset when, UpdateCheckResult result)
    {
        LastCheckedUtc = when;
        LastCheckResult = result;
        try
        {
            // Handlers are called on whatever thread ran the check, often the thread pool under
            // the auto-check loop; UI subscribers must marshal themselves.
            CheckCompleted?.Invoke(this, result);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Velopack: CheckCompleted handler threw");
        }
    }

    private async Task AutoCheckLoopAsync(CancellationToken ct)
    {
        // The first check is fired 5 s after the loop starts. This lets the shell
        // finish initializing before the first network check.
        try
        {
            // If Stop is called during this delay, the loop exits without making any network call.
            await Task.Delay(InitialCheckDelay, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                await CheckForUpdateAsync(ct).ConfigureAwait(false);

                // _consecutiveFailures is read here without _gate; this loop is the only periodic
                // caller, and a manual CheckForUpdateAsync racing with it can at worst shift one
                // interval. Three failures in a row switch to 4 h; any success resets the count to
                // 0, so the next wait drops back to 1 h.
                var interval = _consecutiveFailures >= FailureBackoffThreshold
                    ? BackoffInterval
                    : NormalInterval;
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on Stop.
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Velopack: auto-check loop terminated unexpectedly");
        }
    }

    private static readonly TimeSpan InitialCheckDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan NormalInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan BackoffInterval = TimeSpan.FromHours(4);
}
