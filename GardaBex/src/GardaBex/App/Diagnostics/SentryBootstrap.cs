using System;
using System.IO;
using GardaBex.Core.Diagnostics;
using GardaBex.Core.Updates;
using GardaBex.Persistence;
using Sentry;

namespace GardaBex.App.Diagnostics;

/// <summary>
/// Early bootstrap for the Sentry crash reporter. <see cref="Initialize"/> is the
/// only method here that configures the Sentry SDK at runtime.
/// </summary>
internal static class SentryBootstrap
{
    private const string ProductionEnvironment = "production";

    /// <summary>
    /// Initializes <see cref="SentrySdk"/> with the project DSN, global handlers,
    /// and the release-side filters that lock down the privacy posture
    /// (<see cref="SentryOptions.SendDefaultPii"/> = false) and session tracking
    /// (<see cref="SentryOptions.AutoSessionTracking"/> = true,
    /// <see cref="SentryOptions.IsGlobalModeEnabled"/> = true).
    /// </summary>
    /// <remarks>
    /// Throws when <see cref="SentryBuildConfig.IsConfigured"/> is false — the
    /// caller is expected to check it first.
    /// </remarks>
    internal static void Initialize(GardaBex.Persistence.Models.Settings settings)
    {
        // A null settings is rejected before any SDK state is touched, so a failed call leaves
        // Sentry uninitialized.
        ArgumentNullException.ThrowIfNull(settings);

        // Guarding here keeps the all-placeholder DSN from ever reaching SentrySdk.Init.
        if (!SentryBuildConfig.IsConfigured)
        {
            throw new InvalidOperationException(
                $"{nameof(SentryBootstrap)}.{nameof(Initialize)} called with a placeholder DSN. " +
                "Gate the call on SentryBuildConfig.IsConfigured before invoking.");
        }

        // The same root serves as Sentry's offline cache; creating it is best effort and failure
        // never aborts startup.
        string cacheDirectory = PersistencePaths.LocalDataRoot;
        try
        {
            Directory.CreateDirectory(cacheDirectory);
        }
        catch (IOException)
        {
            // Cache directory unwritable — continue rather than blocking launch.
        }
        catch (UnauthorizedAccessException)
        {
            // Same fallback as IOException.
        }

        // When the entry assembly yields no version, the null-conditional leaves the release as
        // the bare "ixberix@" prefix.
        string release = "ixberix@" + SemanticVersionRecord.FromEntryAssembly()?.ToString();

        SentrySdk.Init(o =>
        {
            o.Dsn = SentryBuildConfig.Dsn;
            o.Release = release;
            o.Environment = ProductionEnvironment;
            // Keeping default PII off, and routing every event through the scrubber, are the two
            // privacy filters this bootstrap relies on.
            o.SendDefaultPii = false;
            o.AutoSessionTracking = true;
            o.IsGlobalModeEnabled = true;
            // Zero disables performance traces entirely; only errors and session data are sent.
            o.TracesSampleRate = 0.0;
            o.CacheDirectoryPath = cacheDirectory;

            // The app's own WinUI unhandled-exception handler must stay in charge.
            o.DisableWinUiUnhandledExceptionIntegration();

            // The scrubber is attached before the feed URL is set, so events raised in between are
            // scrubbed without it.
            o.SetBeforeSend(SentryEventScrubber.Scrub);
        });

        // Wire the active feed URL into the scrubber after the SDK is live.
        SentryEventScrubber.SetUpdateFeedUrl(settings.UpdateFeedUrl);
    }

    /// <summary>
    /// Flushes any in-flight Sentry events and releases the SDK so the last few
    /// events before process exit actually make it to the wire.
    /// </summary>
    internal static void Shutdown()
    {
        // Close is skipped when Init never ran, which includes the unconfigured-DSN case, so
        // Shutdown is always callable on exit.
        if (!SentrySdk.IsEnabled)
        {
            return;
        }

        SentrySdk.Close();
    }
}
