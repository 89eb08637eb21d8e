// Stand-in for WriteTo.Sentry of the Sentry.Serilog package, which the package feed doesn't serve.
// SentrySinkOptions.InitializeSdk is ignored: the sink never initializes the SDK.
using Sentry;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace GardaBex.Core.Diagnostics;

/// <summary>
/// Options of <see cref="SentrySinkExtensions.Sentry"/>: events at or above
/// <see cref="MinimumEventLevel"/> become Sentry events, those at or above
/// <see cref="MinimumBreadcrumbLevel"/> breadcrumbs.
/// </summary>
public sealed class SentrySinkOptions
{
    public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;

    public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;

    /// <summary>
    /// Whether the sink owns SDK initialization. The hosts initialize Sentry themselves and set
    /// this to false; the sink only forwards to the SDK the host set up.
    /// </summary>
    public bool InitializeSdk { get; set; }
}

public static class SentrySinkExtensions
{
    /// <summary>Writes log events to the Sentry SDK that the host initialized.</summary>
    public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySinkOptions> configure)
    {
        var options = new SentrySinkOptions();
        configure(options);
        return sinkConfiguration.Sink(new SentrySink(options));
    }
}

/// <summary>
/// Serilog sink that hands errors to Sentry as events and warnings as breadcrumbs. While the SDK
/// is not enabled (no consent, or not configured) the SDK calls are no-ops.
/// </summary>
public sealed class SentrySink : ILogEventSink
{
    private readonly SentrySinkOptions _options;

    public SentrySink(SentrySinkOptions options) => _options = options;

    public void Emit(LogEvent logEvent)
    {
        var message = logEvent.RenderMessage();
        if (logEvent.Level >= _options.MinimumEventLevel)
        {
            SentrySdk.CaptureEvent(new SentryEvent(logEvent.Exception)
            {
                Message = message,
                Level = logEvent.Level == LogEventLevel.Fatal ? SentryLevel.Fatal : SentryLevel.Error,
            });
        }
        else if (logEvent.Level >= _options.MinimumBreadcrumbLevel)
        {
            SentrySdk.AddBreadcrumb(
                message,
                category: "log",
                level: logEvent.Level == LogEventLevel.Warning ? BreadcrumbLevel.Warning : BreadcrumbLevel.Info);
        }
    }
}
