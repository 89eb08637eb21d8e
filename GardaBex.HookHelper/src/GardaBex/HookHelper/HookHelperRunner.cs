using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using GardaBex.Shared;

namespace GardaBex.HookHelper;

/// <summary>
/// Reads a JSON event payload from stdin, wraps it in a <see cref="HookEvent"/>
/// envelope and forwards it to the app's named pipe. The helper is intentionally
/// fire-and-forget: any failure to connect or write exits silently so the user's
/// terminal experience is never disrupted by us.
/// </summary>
internal static class HookHelperRunner
{
    /// <summary>
    /// Trace log size cap. When appending would push the file past this many bytes, the current
    /// content is moved to <c>hook-helper-trace.log.1</c> (overwriting any previous <c>.1</c>) and the
    /// new line starts a fresh file. Keeps active log + one rotated backup under ~2 MB total.
    /// </summary>
    internal const long TraceLogMaxBytes = 1_000_000;

    /// <summary>
    /// Main entry. Returns exit code; always 0 so the calling agent is never broken.
    /// Without <c>--pipe</c>/<c>--event</c>, the first argument that is an <c>http:</c> or <c>https:</c> URI
    /// is opened through the shell.
    /// <paramref name="traceDirectory"/>, when provided, redirects the per-event trace log to that directory
    /// instead of the default local data directory.
    /// </summary>
    internal static int Run(string[] args, TextReader stdin, string? traceDirectory = null)
    {
        // GetArg needs a value after the flag, so a trailing "--pipe" with nothing after it counts
        // as absent.
        string? pipeName = GetArg(args, "--pipe");
        string? kind = GetArg(args, "--event");

        // A URL is only looked for when both flags are missing; if either flag is present, URL
        // arguments are ignored.
        string? browserUrl = pipeName is null && kind is null ? TryGetLaunchUrl(args) : null;
        if (browserUrl is not null)
            return LaunchBrowser(browserUrl);

        // With only one of the two flags present, the helper exits without reading stdin.
        if (pipeName is null || kind is null) return 0;

        // Reject unsupported event names before blocking on stdin, so callers probing with
        // unknown kinds don't hang until stdin is closed.
        HookEventKind parsedKind;
        try
        {
            parsedKind = HookEventNames.Parse(kind);
        }
        catch
        {
            return 0;
        }

        // This blocks until the caller closes stdin, which is why the event name is checked first.
        string body = stdin.ReadToEnd();

        JsonElement payload;
        string? sessionId = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            // Clone is needed because the root element is only valid until the document is
            // disposed at the end of the using block.
            payload = doc.RootElement.Clone();
            if (payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("session_id", out JsonElement sidEl)
                && sidEl.ValueKind == JsonValueKind.String)
            {
                // session_id is taken only from an object root with a string value; arrays,
                // numbers or a missing key leave it null.
                sessionId = sidEl.GetString();
            }
        }
        catch
        {
            // Malformed JSON: forward an empty object rather than dropping the event.
            payload = JsonDocument.Parse("{}").RootElement.Clone();
        }

        // A pipe name that does not follow the gardabex-<guid> shape still gets its event sent,
        // just with Guid.Empty.
        Guid correlator = TryParseCorrelator(pipeName);

        var evt = new HookEvent
        {
            Correlator = correlator,
            ClaudeSessionId = sessionId,
            Event = parsedKind,
            CapturedAt = DateTimeOffset.UtcNow,
            Payload = payload
        };

        // The trailing newline ends the record, one JSON object per line on the pipe.
        string line = JsonSerializer.Serialize(evt, HookEventJsonContext.Default.HookEvent) + "\n";

        string traceRoot = traceDirectory ?? LocalDataPaths.LocalDataRoot;
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            string connect;
            // The one-second connect timeout keeps the hook fast when the app is not listening;
            // each failure writes one trace line and returns.
            try { client.Connect(timeout: 1000); connect = "ok"; }
            catch (TimeoutException) { WriteTraceLine(traceRoot, kind, correlator.ToString(), "timeout", "skipped"); return 0; }
            catch (Exception ex) { WriteTraceLine(traceRoot, kind, correlator.ToString(), "err:" + SanitizeForTrace(ex.Message), "skipped"); return 0; }

            string write;
            try
            {
                // The whole line goes out in a single write, then Flush, so the record reaches the
                // pipe before dispose.
                byte[] bytes = Encoding.UTF8.GetBytes(line);
                client.Write(bytes, 0, bytes.Length);
                client.Flush();
                write = "ok";
            }
            catch (Exception ex) { write = "err:" + SanitizeForTrace(ex.Message); }

            // A connect that worked is still logged with any write error beside it, which
            // separates pipe trouble from a missing listener.
            WriteTraceLine(traceRoot, kind, correlator.ToString(), connect, write);
        }
        catch (Exception ex)
        {
            // Never let a connection failure interrupt the user's Claude session. Land the failure
            // in the trace log so we can diagnose daemon-vs-pipe issues without re-running by hand.
            WriteTraceLine(traceRoot, kind, correlator.ToString(), "err:" + SanitizeForTrace(ex.Message), "skipped");
        }

        return 0;
    }

    internal static void WriteTraceLine(string evt, string corr, string connResult, string writeResult)
        => WriteTraceLine(LocalDataPaths.LocalDataRoot, evt, corr, connResult, writeResult);

    internal static void WriteTraceLine(string dir, string evt, string corr, string connResult, string writeResult)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string tracePath = Path.Combine(dir, "hook-helper-trace.log");
            string ts = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            int pid = Environment.ProcessId;
            // The timestamp, pid and correlator together let lines from helpers running at the
            // same time be told apart.
            string line = $"{ts} pid={pid} evt={evt} corr={corr} conn={connResult} write={writeResult}{Environment.NewLine}";

            // Rotate before the write if the active log would exceed the cap. Best-effort — failure
            // to rotate just means this one line goes to the existing file (slightly over cap if it's
            // already large). Claude invokes many hooks in quick succession, so we accept a small
            // amount of Move/Append contention here by retrying once on a transient IOException.
            byte[] bytes = Encoding.UTF8.GetBytes(line);
            // The incoming length counts toward the cap, so with a 999,950-byte file and an
            // 80-byte line (1,000,030 > 1,000,000) the file rotates first.
            RotateTraceLogIfOversized(tracePath, bytes.Length);

            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets other helpers and readers keep the file open while
                    // this one appends.
                    using var fs = new FileStream(tracePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    fs.Write(bytes, 0, bytes.Length);
                    return;
                }
                catch (IOException) when (attempt == 0)
                {
                    // There is only one retry: an IOException on the second attempt falls to the
                    // outer catch and the line is lost.
                    Thread.Sleep(5);
                }
            }
        }
        catch
        {
            // Tracing must never throw — it's purely diagnostic.
        }
    }

    private static void RotateTraceLogIfOversized(string path, int incomingBytes)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return;
            // Equal to the cap is still allowed; rotation only happens once the total would go
            // strictly over.
            if (info.Length + incomingBytes <= TraceLogMaxBytes) return;

            // Move (overwriting any prior .1) so the new file starts small. If `Move` fails because
            // another process holds the file, skip — better to let the active log keep growing than
            // to truncate someone else's tail.
            File.Move(path, path + ".1", overwrite: true);
        }
        catch (IOException)
        {
            // Race with another helper or with the reader — best effort.
        }
        catch (UnauthorizedAccessException)
        {
            // Filesystem state surprise; the trace log is optional, don't propagate.
        }
    }

    private static string SanitizeForTrace(string raw)
    {
        // Trace lines need to be greppable; collapse whitespace + newlines so the exception
        // message doesn't span multiple lines.
        if (string.IsNullOrEmpty(raw)) return "(empty)";
        // Spaces become underscores, so the message stays a single token in the space-separated
        // key=value trace line.
        return raw.Replace("\r", " ", StringComparison.Ordinal)
                  .Replace("\n", " ", StringComparison.Ordinal)
                  .Replace(" ", "_", StringComparison.Ordinal);
    }

    /// <summary>
    /// First argument that looks like an HTTP(S) <see cref="Uri"/>, or null. Used when protocol-association handlers
    /// call the CLI shim with a URL but no <c>--pipe</c>/<c>--event</c>.
    /// </summary>
    internal static string? TryGetLaunchUrl(string[] args)
    {
        foreach (string raw in args)
        {
            string t = raw.Trim().Trim('"').Trim();
            if (Uri.TryCreate(t, UriKind.Absolute, out Uri? u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                return t;
        }

        return null;
    }

    private static int LaunchBrowser(string url)
    {
        try
        {
            // UseShellExecute makes the OS open the URL with its default handler instead of
            // treating it as an executable path.
            ProcessStartInfo psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
            Process.Start(psi)?.Dispose();
        }
        catch
        {
            // Silent failure: never surface an exception to the hook-invoking process.
        }

        return 0;
    }

    private static string? GetArg(string[] args, string name)
    {
        // The loop stops one short of the end, so the flag must have a following element to match.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == name) return args[i + 1];
        }
        return null;
    }

    internal static Guid TryParseCorrelator(string pipeName)
    {
        // Expected shape: gardabex-<N> where N is a GUID. Anything else falls back to Guid.Empty
        // so the main app can still surface the event as anonymous.
        if (pipeName.StartsWith("gardabex-", StringComparison.Ordinal)
            && Guid.TryParse(pipeName.AsSpan("gardabex-".Length), out Guid g)) return g;
        return Guid.Empty;
    }
}
