using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Core.Usage;
using GardaBex.Persistence;
using Serilog;

namespace GardaBex.UI.Usage;

/// <summary>
/// Board-side Claude Code usage probe. Spawns a Claude Code session via ConPTY,
/// navigates its REPL with /usage, and extracts real-time quota metrics.
/// PTY output is kept in a fixed-size byte ring buffer that is ANSI-stripped
/// before text matching and parsing.
/// </summary>
public sealed class BoardUsageProbeService : IUsageProbeService, IAsyncDisposable
{
    /// <summary>Graceful-exit budget for the REPL probe: after <c>Ctrl-C</c>
    /// the probe gets this long to exit when the PTY is stopped.</summary>
    private static readonly TimeSpan StopGracePeriod = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly Regex CursorForwardPattern = new(@"\x1b\[(\d*)C", RegexOptions.Compiled);
    private static readonly Regex AnsiPattern = new(@"\x1b\[[0-9;]*[A-Za-z]|\x1b\][^\x07]*\x07|\x1b[^[\]]", RegexOptions.Compiled);
    private const int RingSize = 64 * 1024;
    private const string ProbeLeafDir = "probe";

    private readonly IPtySessionFactory _ptyFactory;
    private readonly ISettingsStore _settingsStore;
    private readonly IClock _clock;
    private readonly ILogger _logger;
    private readonly IDispatcher _dispatcher;

    private string _claudeExe = "claude.exe";
    private string _probeDir = string.Empty;
    private IPtySession? _pty;
    private CancellationTokenSource? _probeCts;
    private UsageSnapshot? _current;

    // Byte ring buffer holding the probe's raw PTY output.
    private readonly byte[] _ring = new byte[RingSize];
    private readonly object _ringLock = new();
    private int _ringPos;

    private System.Threading.Timer? _probeTimer;
    private readonly SemaphoreSlim _tickLock = new(1, 1);
    private bool _stopped;

    /// <summary>Probe cadence; default 5 min. Exposed internal for tests.</summary>
    public TimeSpan UsageProbeCadence { get; internal set; } = TimeSpan.FromMinutes(5);

    /// <summary>Deadline for Claude Code ring buffer to produce any output. Default 10 s.</summary>
    internal TimeSpan ReplPollTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Deadline for the REPL prompt character (>) to appear. Default 15 s.</summary>
    internal TimeSpan ReplPromptTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Delay after the trust-approval response before proceeding. Default 1.5 s.</summary>
    internal TimeSpan TrustResponseDelay { get; set; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>Deadline for /usage Ink panel to render after command submission. Default 20 s.</summary>
    internal TimeSpan UsagePollTimeout { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>Latest parsed snapshot from the most recent /usage run. Null until first successful parse.</summary>
    public UsageSnapshot? CurrentSnapshot => _current;

    /// <summary>Raised on the UI thread after each snapshot update or stale-marking event.</summary>
    public event Action<UsageSnapshot>? SnapshotChanged;

    public BoardUsageProbeService(
        IPtySessionFactory ptyFactory,
        ISettingsStore settingsStore,
        IClock clock,
        ILogger logger,
        IDispatcher dispatcher)
    {
        _ptyFactory = ptyFactory;
        _settingsStore = settingsStore;
        _clock = clock;
        _logger = logger.ForContext<BoardUsageProbeService>();
        _dispatcher = dispatcher;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        if (_pty is not null)
        {
            _logger.Debug("BoardUsageProbeService.StartAsync called while already running — ignoring.");
            return;
        }

        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(false);
        // The value "auto", in any letter case, falls back to resolving claude.exe from PATH.
        _claudeExe = string.Equals(settings.ClaudeExecutablePath, "auto", StringComparison.OrdinalIgnoreCase)
            ? "claude.exe"
            : settings.ClaudeExecutablePath;

        // Use a per-user, non-roaming directory: %LOCALAPPDATA%\GardaBex\probe.
        _probeDir = Path.Combine(PersistencePaths.LocalDataRoot, ProbeLeafDir);
        Directory.CreateDirectory(_probeDir);

        // Linking to the caller's token means either StopAsync or the caller can cancel the
        // running probe.
        _stopped = false;
        _probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await BootProbeAndEmitFirstSnapshotAsync(_probeCts.Token).ConfigureAwait(false);

        // Per-tick restart cycle: every tick fully restarts the probe PTY —
        // Ctrl-C, wait for exit, boot fresh, /usage — so each /usage render
        // comes from a fresh process.
        _probeTimer = new System.Threading.Timer(_ => _ = TickAsync(), null, UsageProbeCadence, UsageProbeCadence);
    }

    /// <summary>
    /// Shared boot + /usage + parse + emit pipeline used by both <see cref="StartAsync"/> and
    /// the tick restart cycle. Spawns a fresh claude.exe, walks the startup prompts, waits for
    /// the REPL prompt, sends /usage, and fires <see cref="SnapshotChanged"/> with either a
    /// fresh snapshot or a stale carry-forward.
    /// </summary>
    private async Task BootProbeAndEmitFirstSnapshotAsync(CancellationToken probeCt)
    {
        _logger.Information("Spawning usage probe PTY: {Exe} in {Dir}", _claudeExe, _probeDir);

        var env = BuildProbeEnvironment();
        var spawnOpts = new PtySpawnOptions
        {
            CommandLine      = _claudeExe,
            WorkingDirectory = _probeDir,
            Columns          = 120,
            Rows             = 40,
            Environment      = env,
        };

        // The ring is cleared before every spawn so that activity detection and text matching see
        // only the new process's output.
        lock (_ringLock)
        {
            Array.Clear(_ring, 0, _ring.Length);
            _ringPos = 0;
        }
        _pty = await _ptyFactory.SpawnAsync(spawnOpts, probeCt).ConfigureAwait(false);
        var pty = _pty;

        // The drain loop is deliberately not awaited and keeps running until the token is
        // cancelled or the output channel ends.
        _ = DrainOutputAsync(pty, probeCt);

        await WaitForRingActivityAsync(ReplPollTimeout, probeCt).ConfigureAwait(false);

        // The trust prompt is answered only when its text appears in the first output; otherwise
        // the probe waits for the REPL prompt directly.
        if (RingContainsText("I trust"))
        {
            // Trust dialog: answer with option 1.
            await _pty.WriteAsync(Encoding.UTF8.GetBytes("1\n"), probeCt).ConfigureAwait(false);
            await Task.Delay(TrustResponseDelay, probeCt).ConfigureAwait(false);
        }

        var replOk = await WaitForRingTextAsync("> ", ReplPromptTimeout, probeCt).ConfigureAwait(false);
        // A missing prompt is logged but not fatal; /usage is still sent, and the usage wait
        // decides whether the snapshot is stale.
        if (!replOk)
        {
            _logger.Warning("Usage probe: REPL prompt did not appear within {Timeout}s — ring dump written.",
                (int)ReplPromptTimeout.TotalSeconds);
            DumpRingToFile("probe-ring-startup.txt");
        }

        // The mark is taken before sending /usage so that "% used" text from earlier output cannot
        // satisfy the wait.
        var mark = GetRingPos();
        await SendUsageCommandAsync(probeCt).ConfigureAwait(false);
        var usageSeen = await WaitForNewRingTextAsync(mark, "% used", UsagePollTimeout, probeCt).ConfigureAwait(false);
        if (usageSeen)
        {
            EmitSnapshotFromRing();
        }
        else
        {
            DumpRingToFile("probe-ring-timeout.txt");
            _logger.Warning("Usage probe: /usage did not render within {Timeout}s — ring dump written.",
                (int)UsagePollTimeout.TotalSeconds);
            EmitStaleSnapshot();
        }
    }

    /// <summary>
    /// Disposes the current probe PTY without touching the probe CTS or the
    /// timer. Called by <see cref="TickAsync"/> before the fresh probe's spawn,
    /// so the restart cycle hands off sequentially with no overlap.
    /// </summary>
    private async Task TearDownProbePtyAsync(CancellationToken ct)
    {
        if (_pty is null) return;
        try
        {
            await _pty.WriteAsync(new byte[] { 0x03 }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warning(ex, "Probe Ctrl-C send failed during restart cycle.");
        }
        try
        {
            await _pty.StopAsync(StopGracePeriod, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warning(ex, "Probe PTY stop threw during restart cycle; process may have already exited.");
        }
        _pty.Dispose();
        // Clearing the field is what lets the next boot assign a new session and lets StopAsync
        // detect that nothing is running.
        _pty = null;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // If the timer, CTS and PTY have all been released, there is nothing left to stop.
        if (_pty is null && _probeCts is null && _probeTimer is null) return;

        _probeTimer?.Dispose();
        _probeTimer = null;
        // Cancelling the probe token first ends the drain loop and any pending waits before the
        // process is stopped.
        _probeCts?.Cancel();

        // Waiting for the tick lock lets an in-flight tick finish before the PTY is touched.
        await _tickLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _stopped = true;
            _probeCts?.Dispose();
            _probeCts = null;

            if (_pty is null) return;

            try
            {
                // Ctrl-C cancels any in-flight /usage panel render.
                await _pty.WriteAsync(new byte[] { 0x03 }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Warning(ex, "Failed to send Ctrl-C to usage probe PTY.");
            }

            try
            {
                await _pty.StopAsync(StopGracePeriod, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Warning(ex, "Usage probe PTY stop threw; process may have already exited.");
            }

            _pty.Dispose();
            _pty = null;
        }
        finally
        {
            _tickLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _tickLock.Dispose();
    }

    /// <summary>
    /// Probe-restart cycle for one <see cref="UsageProbeCadence"/>-driven tick:
    ///   1. Tear down the running probe: Ctrl-C, wait for
    ///      StopGracePeriod, dispose the PTY.
    ///   2. Boot a fresh probe into _probeDir, trust-handshake, REPL prompt.
    ///   3. /usage, wait for "% used", parse, fire SnapshotChanged.
    /// Overlapping ticks are skipped.
    /// </summary>
    private async Task TickAsync()
    {
        // A zero wait makes an overlapping timer tick return at once instead of queueing behind
        // the one still running.
        if (!await _tickLock.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // A tick that was already queued when StopAsync ran must not spawn a new probe.
            if (_stopped) return;
            var probeCt = _probeCts?.Token ?? CancellationToken.None;
            if (probeCt.IsCancellationRequested) return;

            _logger.Information("Usage probe tick: restarting probe claude.exe to refresh /usage cache.");
            await TearDownProbePtyAsync(probeCt).ConfigureAwait(false);
            await BootProbeAndEmitFirstSnapshotAsync(probeCt).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Usage probe tick failed.");
        }
        finally
        {
            _tickLock.Release();
        }
    }

    private async Task DrainOutputAsync(IPtySession pty, CancellationToken ct)
    {
        try
        {
            await foreach (var chunk in pty.Output.ReadAllAsync(ct).ConfigureAwait(false))
            {
                AppendToRing(chunk.Span);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Usage probe output drain terminated unexpectedly.");
        }
    }

    private static IReadOnlyDictionary<string, string> BuildProbeEnvironment()
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The probe inherits the whole current process environment; only string key/value pairs
        // are copied.
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            if (entry.Key is string k && entry.Value is string v)
            {
                env[k] = v;
            }
        }
        return env;
    }

    /// <summary>Removes ANSI escape sequences, expanding cursor-forward moves into spaces.</summary>
    private static string StripAnsi(string text)
    {
        text = CursorForwardPattern.Replace(text, m =>
        {
            // An empty count group means the default distance of one column, so "\x1b[C" becomes
            // one space and "\x1b[12C" becomes twelve; expanding these keeps words that Ink
            // separates by cursor moves from running together.
            var count = m.Groups[1].Length > 0 ? int.Parse(m.Groups[1].Value) : 1;
            return new string(' ', count);
        });
        // Cursor-forward sequences must be expanded first, since this pattern would otherwise
        // delete them without leaving any spacing.
        return AnsiPattern.Replace(text, string.Empty);
    }

    /// <summary>Writes the data into the ring buffer, wrapping at <see cref="RingSize"/>.</summary>
    private void AppendToRing(ReadOnlySpan<byte> data)
    {
        lock (_ringLock)
        {
            foreach (var b in data)
            {
                _ring[_ringPos] = b;
                _ringPos = (_ringPos + 1) % RingSize;
            }
        }
    }

    /// <summary>True if the entire ring buffer (after ANSI-strip) contains target, ignoring case.</summary>
    private bool RingContainsText(string target) =>
        StripAnsi(Encoding.UTF8.GetString(GetOrderedRingBytes())).Contains(target, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Return the ring buffer's current byte write-position. Used as a "mark" so
    /// later <see cref="NewRingContainsText"/> polls only inspect bytes that arrived
    /// after the mark.
    /// </summary>
    private int GetRingPos()
    {
        lock (_ringLock)
        {
            return _ringPos;
        }
    }

    private async Task WaitForRingActivityAsync(TimeSpan timeout, CancellationToken ct)
    {
        if (timeout <= TimeSpan.Zero) return;
        var deadline = _clock.UtcNow + timeout;
        while (_clock.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            // Any write moves the position off zero, which the boot sequence resets before
            // spawning. The loop gives up silently at the deadline and the boot continues.
            if (GetRingPos() > 0) return;
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    private async Task<bool> WaitForRingTextAsync(string target, TimeSpan timeout, CancellationToken ct)
    {
        // A zero or negative timeout counts as success, so the startup checks can be switched off
        // without skipping the steps that follow.
        if (timeout <= TimeSpan.Zero) return true;
        var deadline = _clock.UtcNow + timeout;
        while (_clock.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (RingContainsText(target)) return true;
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// Poll for ANSI-stripped text that arrived after <paramref name="ringPosMark"/>.
    /// Used to watch for "% used" after submitting /usage without being fooled by
    /// bytes that arrived before the command.
    /// </summary>
    private async Task<bool> WaitForNewRingTextAsync(int ringPosMark, string target, TimeSpan timeout, CancellationToken ct)
    {
        // As with the prompt wait, a zero timeout treats the /usage panel as rendered and goes
        // straight to parsing.
        if (timeout <= TimeSpan.Zero) return true;
        var deadline = _clock.UtcNow + timeout;
        while (_clock.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (NewRingContainsText(ringPosMark, target)) return true;
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
        return false;
    }

    private bool NewRingContainsText(int ringPosMark, string target)
    {
        byte[] slice;
        lock (_ringLock)
        {
            // Adding RingSize before the modulo keeps the count non-negative after the write
            // position has wrapped; with a mark of 65000 and a position of 500 in the 65536-byte
            // ring, the new bytes number 1036. Output longer than a full ring since the mark wraps
            // past it and reads as a count of zero or too few bytes.
            var count = (_ringPos - ringPosMark + RingSize) % RingSize;
            if (count == 0) return false;

            slice = new byte[count];
            // A slice that crosses the end of the array is copied in two parts: from the mark to
            // the end, then from the start of the array.
            if (ringPosMark + count <= RingSize)
            {
                _ring.AsSpan(ringPosMark, count).CopyTo(slice);
            }
            else
            {
                var head = RingSize - ringPosMark;
                _ring.AsSpan(ringPosMark, head).CopyTo(slice);
                _ring.AsSpan(0, count - head).CopyTo(slice.AsSpan(head));
            }
        }
        // The match is case-sensitive here, while RingContainsText ignores case.
        return StripAnsi(Encoding.UTF8.GetString(slice)).Contains(target, StringComparison.Ordinal);
    }

    /// <summary>Returns a copy of the ring buffer ordered from oldest to newest byte.</summary>
    private byte[] GetOrderedRingBytes()
    {
        lock (_ringLock)
        {
            var snapshot = (byte[])_ring.Clone();
            var pos = _ringPos;
            var ordered = new byte[RingSize];
            // Bytes from pos to the end are the oldest once the ring has wrapped, so they go
            // first. Before wrapping they are still zero, which is why callers strip "\0".
            var tail = RingSize - pos;
            snapshot.AsSpan(pos, tail).CopyTo(ordered);
            snapshot.AsSpan(0, pos).CopyTo(ordered.AsSpan(tail));
            return ordered;
        }
    }

    /// <summary>Returns the last 200 ANSI-stripped lines of the ring buffer.</summary>
    private IReadOnlyList<string> ScrapeLinesFromRing(out byte[] rawOrdered)
    {
        rawOrdered = GetOrderedRingBytes();
        var stripped = StripAnsi(Encoding.UTF8.GetString(rawOrdered));
        // Null bytes from the unfilled part of the ring are removed before the text is split into
        // lines, so they never reach the parser.
        var lines = stripped.Replace("\0", string.Empty).Split('\n');
        const int max = 200;
        return lines.Length <= max ? lines : lines[^max..];
    }

    /// <summary>Writes the ANSI-stripped ring buffer text to a file in the local data root.</summary>
    private void DumpRingToFile(string fileName)
    {
        try
        {
            var dir = PersistencePaths.LocalDataRoot;
            Directory.CreateDirectory(dir);
            var text = StripAnsi(Encoding.UTF8.GetString(GetOrderedRingBytes())).Replace("\0", string.Empty);
            File.WriteAllText(Path.Combine(dir, fileName), text);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Usage probe: failed to write ring dump.");
        }
    }

    /// <summary>
    /// Emits a stale copy of the last good snapshot; does nothing if none exists.
    /// </summary>
    private void EmitStaleSnapshot()
    {
        if (_current is null) return;

        // The stale copy keeps the last good values but gets the current time, so each failed
        // cycle updates LastUpdated again.
        var stale = _current with { IsStale = true, LastUpdated = new DateTimeOffset(_clock.UtcNow, TimeSpan.Zero) };
        _current = stale;
        FireSnapshotChanged(stale);
    }

    private void EmitSnapshotFromRing()
    {
        var lines = ScrapeLinesFromRing(out var rawOrdered);
        var parsed = UsageOverlayParser.Parse(lines, new DateTimeOffset(_clock.UtcNow, TimeSpan.Zero));
        if (parsed is not null)
        {
            _logger.Information(
                "Usage probe parsed: session={SessionPct:P1} (resets {SessionResetAt:yyyy-MM-dd HH:mm zzz}), week={WeekPct:P1} (resets {WeekResetAt:yyyy-MM-dd HH:mm zzz})",
                parsed.SessionPercent, parsed.SessionResetAt, parsed.WeekPercent, parsed.WeekResetAt);
            _current = parsed;
            FireSnapshotChanged(parsed);
        }
        else if (_current is not null)
        {
            _logger.Warning("Usage probe parse returned null; emitting stale snapshot.");
            EmitStaleSnapshot();
        }
        else
        {
            var dir = PersistencePaths.LocalDataRoot;
            try
            {
                File.WriteAllText(Path.Combine(dir, "probe-ring-dump.txt"), string.Join("\n---SEP---\n", lines));
                // The raw dump starts from the first non-zero byte to drop the unused, zero-filled
                // part of the ring.
                var firstNonNull = Array.FindIndex(rawOrdered, b => b != 0);
                if (firstNonNull < 0) firstNonNull = 0;
                File.WriteAllBytes(Path.Combine(dir, "probe-ring-raw.bin"), rawOrdered[firstNonNull..]);
                _logger.Warning("Usage probe: /usage parse returned null. Dumps written to {Base}\\probe-ring-dump.txt and probe-ring-raw.bin", dir);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Usage probe: failed to write ring dump files.");
            }
        }
    }

    private void FireSnapshotChanged(UsageSnapshot snapshot)
    {
        // Subscribers are always called on the UI thread, never on the timer or drain thread.
        _dispatcher.TryEnqueue(() => SnapshotChanged?.Invoke(snapshot));
    }

    private Task SendUsageCommandAsync(CancellationToken ct)
    {
        // This must not be called before a PTY has been spawned.
        return _pty!.WriteAsync(Encoding.UTF8.GetBytes("/usage\r"), ct);
    }

    /// <summary>
    /// Emit a snapshot parsed from the current ring buffer without disturbing
    /// the running REPL probe.
    /// </summary>
    internal Task TriggerManualScrapeAsync(CancellationToken ct)
    {
        EmitSnapshotFromRing();
        return Task.CompletedTask;
    }

    /// <summary>Test hook: overwrite the private parsed-snapshot slot without running a REPL cycle.</summary>
    internal void InjectCurrentSnapshotForTest(UsageSnapshot snapshot)
    {
        _current = snapshot;
    }

    /// <summary>Test hook: fire one tick of the probe's Timer callback directly.</summary>
    internal Task TriggerManualTickAsync() => TickAsync();
}
