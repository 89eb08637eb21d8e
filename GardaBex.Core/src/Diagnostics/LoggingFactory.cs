using GardaBex.Persistence;
using Sentry;
using Serilog;
using Serilog.Events;

namespace GardaBex.Core.Diagnostics;

/// <summary>
/// Centralized Serilog configuration shared by every host.
/// Single source of truth so a future log path / level / sink change
/// happens here, once.
/// </summary>
public static class LoggingFactory
{
    /// <summary>
    /// Build a configured <see cref="ILogger"/>. <paramref name="wireSentrySink"/>
    /// is <see langword="false"/> by default; the Boundary host wires
    /// the Sentry sink with its own configure-bound <see cref="IHub"/>
    /// (per-host Sentry initialization, not shared).
    /// </summary>
    public static ILogger CreateLogger(
        LogEventLevel minimumLevel = LogEventLevel.Information,
        bool wireSentrySink = false)
    {
        // The logger minimum sets what reaches any sink; the file sink itself accepts everything
        // down to Verbose.
        var config = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .WriteTo.File(
                path: PersistencePaths.LogFilePathTemplate,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1_073_741_824, // 1 GB per day-file
                rollOnFileSizeLimit: false);

        if (wireSentrySink)
        {
            // Sentry sends Error and above as events and keeps Warning and above as breadcrumbs
            // attached to them.
            config = config.WriteTo.Sentry(o =>
            {
                o.MinimumEventLevel = LogEventLevel.Error;
                o.MinimumBreadcrumbLevel = LogEventLevel.Warning;
                // Sentry SDK is initialized separately by the host:
                // each host has its own configure-bound IHub.
                o.InitializeSdk = false;
            });
        }

        return config.CreateLogger();
    }
}
