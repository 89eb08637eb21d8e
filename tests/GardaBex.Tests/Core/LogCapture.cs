using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace GardaBex.Tests.Core;

/// <summary>A logger whose events the test can read back.</summary>
internal sealed class LogCapture : ILogEventSink
{
    public readonly List<LogEvent> Events = [];
    public readonly ILogger Logger;

    public LogCapture() => Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(this).CreateLogger();

    public void Emit(LogEvent logEvent)
    {
        lock (Events) Events.Add(logEvent);
    }
}
