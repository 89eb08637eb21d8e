using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Core.ModelPicker;
using GardaBex.Persistence;
using GardaBex.UI.Internal;
using Serilog;

namespace GardaBex.UI.ModelPicker;

/// <summary>
/// Spawns an ephemeral <c>claude</c> PTY at app boot, drives its <c>/model</c>
/// picker, parses the output, and publishes the result so the model picker row
/// can show the models and effort levels that are available.
///
/// <para>Output buffer access uses the <see cref="ProbeAnsiHelpers"/> helpers —
/// plain UTF-8 decode + text-presence scans.</para>
/// </summary>
public sealed class BoardModelPickerProbeService : IModelPickerProbeService, IAsyncDisposable
{
    // Leaf directory under PersistencePaths.LocalDataRoot. The service creates
    // this directory on demand.
    private const string ProbeLeafDir = "probe-model-picker";
    private readonly IPtySessionFactory _ptyFactory;
    private readonly ISettingsStore _settingsStore;
    private readonly IClock _clock;
    private readonly ILogger _logger;
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// Every byte drained from the probe PTY accumulates here for the whole run and is never
    /// trimmed, so byte offsets taken from it stay valid as start points for the "since" scans.
    /// </summary>
    private readonly List<byte> _buffer = new(8192);
    /// <summary>
    /// Guards _buffer, because the drain task appends from a background continuation while the
    /// probe loop reads snapshots and lengths.
    /// </summary>
    private readonly object _bufferLock = new();

    /// <summary>
    /// Only guards the check-and-set of _started; it is released before the probe itself runs, so a
    /// second caller returns at once instead of waiting for the probe.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Null until the first probe finishes; after that it holds either the parsed result or a
    /// Failure, and a cancelled probe leaves it null.
    /// </summary>
    private ModelPickerProbeResult? _current;
    private bool _started;

    /// <inheritdoc />
    public event Action<ModelPickerProbeResult>? ResultChanged;

    /// <inheritdoc />
    public ModelPickerProbeResult? CurrentResult => _current;

    /// <summary>
    /// How long to wait for the trust prompt before moving on.
    /// </summary>
    internal TimeSpan TrustPromptTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Time to wait after answering the trust prompt before polling for the
    /// welcome banner.
    /// </summary>
    internal TimeSpan TrustResponseDelay { get; set; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Deadline for the first <c>Claude Code v</c> banner marker. When
    /// exceeded the probe reports failure and dumps the buffer.
    /// </summary>
    internal TimeSpan WelcomeBannerTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Not read by the probe walk, which uses its own fixed 800 ms settle after the picker opens.
    /// </summary>
    internal TimeSpan AfterModelCommandDelay { get; set; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Also not read by the walk, which uses its own per-press and per-row gaps.
    /// </summary>
    internal TimeSpan ArrowKeyGap { get; set; } = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Final drain delay after the picker walk before the PTY is torn down.
    /// </summary>
    internal TimeSpan FinalDrainDelay { get; set; } = TimeSpan.FromMilliseconds(500);

    public BoardModelPickerProbeService(
        IPtySessionFactory ptyFactory,
        ISettingsStore settingsStore,
        IClock clock,
        ILogger logger,
        IDispatcher dispatcher)
    {
        _ptyFactory = ptyFactory;
        _settingsStore = settingsStore;
        _clock = clock;
        _logger = logger.ForContext<BoardModelPickerProbeService>();
        _dispatcher = dispatcher;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken ct)
    {
        // Single-run guard: the probe runs at most once per service instance.
        await _startLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_started)
            {
                _logger.Debug("BoardModelPickerProbeService.StartAsync called while already started — ignoring.");
                return;
            }
            // Set before the probe runs, so a probe that fails or is cancelled is never retried on
            // this instance.
            _started = true;
        }
        finally
        {
            _startLock.Release();
        }

        try
        {
            // Runs outside _startLock so a slow probe of up to roughly 30 seconds never holds the
            // semaphore.
            var result = await RunProbeAsync(ct).ConfigureAwait(false);
            _current = result;
            FireResultChanged(result);
        }
        catch (OperationCanceledException)
        {
            // App shutdown — swallow and leave state as-is.
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Model picker probe failed unexpectedly.");
            // Any non-cancellation fault is turned into a Failure result, so listeners always
            // receive exactly one result unless startup is cancelled.
            var failure = ModelPickerProbeResult.Failure($"Model picker probe threw: {ex.Message}");
            _current = failure;
            FireResultChanged(failure);
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Only the semaphore is released here; the PTY is always disposed inside RunProbeAsync.
        _startLock.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Build the probe-PTY environment from every environment variable this
    /// process inherited (PATH, TEMP, USERPROFILE and so on), so <c>claude</c>
    /// can find its tools and auth state. Keys are compared case-insensitively.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildProbeEnvironment()
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry kv in Environment.GetEnvironmentVariables())
        {
            // Entries whose key or value is not a string are skipped rather than copied.
            if (kv.Key is not string key) continue;
            if (kv.Value is not string value) continue;
            // With the case-insensitive comparer, names differing only by case collapse into one
            // entry, and the last one enumerated wins.
            env[key] = value;
        }

        return env;
    }

    private async Task<ModelPickerProbeResult> RunProbeAsync(CancellationToken ct)
    {
        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(false);

        // Resolve the executable: Settings.ClaudeExecutablePath is "auto"
        // for users who have no custom path; in that case fall back to
        // the bare command name and let it resolve via PATH.
        var rawExe = string.Equals(
                settings.ClaudeExecutablePath,
                "auto",
                StringComparison.OrdinalIgnoreCase)
            ? "claude.exe"
            : settings.ClaudeExecutablePath;

        // The probe runs in its own leaf directory, so the trust prompt only concerns that folder
        // and not any user project.
        var probeDir = Path.Combine(PersistencePaths.LocalDataRoot, ProbeLeafDir);
        Directory.CreateDirectory(probeDir);

        _logger.Information(
            "Spawning model picker probe PTY: {Exe} in {Dir}",
            rawExe,
            probeDir);

        var options = new PtySpawnOptions
        {
            CommandLine = rawExe,
            WorkingDirectory = probeDir,
            Columns = 120,
            Rows = 40,
            // Inherit this process's environment so claude can find its tools.
            Environment = BuildProbeEnvironment(),
        };

        IPtySession? pty = null;
        try
        {
            try
            {
                pty = await _ptyFactory.SpawnAsync(options, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Model picker probe spawn failed.");
                return ModelPickerProbeResult.Failure(
                    $"Failed to launch Claude Code: {ex.Message}");
            }

            // Start draining output first so the marker polls below see it.
            _ = DrainOutputAsync(pty, ct);

            // A missing trust prompt is not an error, because a folder already trusted goes
            // straight to the banner. Waiting here can add up to TrustPromptTimeout to every run.
            if (await WaitForBufferTextAsync("I trust", TrustPromptTimeout, ct).ConfigureAwait(false))
            {
                // Pick the first option of the trust prompt.
                await pty.WriteAsync("1\n"u8.ToArray(), ct).ConfigureAwait(false);
                await DelayAsync(TrustResponseDelay, ct).ConfigureAwait(false);
            }

            if (!await WaitForBufferTextAsync("Claude Code v", WelcomeBannerTimeout, ct).ConfigureAwait(false))
            {
                _logger.Warning(
                    "Model picker probe: welcome banner not seen within {Timeout}s.",
                    (int)WelcomeBannerTimeout.TotalSeconds);
                DumpBufferToFile("probe-model-picker-ring-no-banner.txt");
                return ModelPickerProbeResult.Failure(
                    $"Claude Code did not respond within {(int)WelcomeBannerTimeout.TotalSeconds}s");
            }

            // Sent with a carriage return, unlike the trust answer, to match how a terminal
            // submits a typed command.
            await pty.WriteAsync("/model\r"u8.ToArray(), ct).ConfigureAwait(false);

            if (!await WaitForBufferTextAsync("Select model", TimeSpan.FromSeconds(10), ct).ConfigureAwait(false))
            {
                _logger.Warning(
                    "Model picker probe: '/model' did not open the picker within 10s.");
                DumpBufferToFile("probe-model-picker-ring-no-picker.txt");
                return ModelPickerProbeResult.Failure(
                    "Claude Code did not open the /model picker within 10s");
            }

            // A short pause after "Select model" first appears lets the full picker finish
            // painting before any keys are sent.
            await DelayAsync(TimeSpan.FromMilliseconds(800), ct).ConfigureAwait(false);

            // Walk every picker row and record the effort levels each row
            // shows: Down once per extra row, then Right up to 10 times,
            // stopping when a level repeats (the cycle is complete) or
            // claude reports that the level is not supported.
            var perPressGap = TimeSpan.FromMilliseconds(350);
            var perRowSettle = TimeSpan.FromMilliseconds(450);
            const int MaxRowsToWalk = 4;
            const int MaxRightPressesPerRow = 10;
            // Walks at most four rows; models beyond the fourth row are only known from whatever
            // the parser finds in the first render.
            for (int row = 0; row < MaxRowsToWalk; row++)
            {
                if (row > 0)
                {
                    // Step to the next model row and give its render time to land.
                    await pty.WriteAsync(s_arrowDownBytes, ct).ConfigureAwait(false);
                    await DelayAsync(perRowSettle, ct).ConfigureAwait(false);
                }

                var seenLevels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Offset 0 scans the whole buffer, so on rows after the first this returns the
                // last label drawn so far, which may belong to the previous row.
                string? initialLevel = ScanLatestEffortLevelSince(0);
                if (initialLevel is not null)
                {
                    seenLevels.Add(initialLevel);
                }

                bool cycleComplete = false;
                bool unsupportedSeen = false;

                for (int i = 0; i < MaxRightPressesPerRow; i++)
                {
                    // Snapshot the buffer length before the press so the scans
                    // only see bytes from the post-press repaint.
                    int snapshotOffset = GetBufferLength();
                    await pty.WriteAsync(s_arrowRightBytes, ct).ConfigureAwait(false);
                    await DelayAsync(perPressGap, ct).ConfigureAwait(false);

                    if (BufferContainsUnsupportedSince(snapshotOffset))
                    {
                        unsupportedSeen = true;
                        break;
                    }

                    string? level = ScanLatestEffortLevelSince(snapshotOffset);

                    // A level seen twice means the Right presses have wrapped around. A press with
                    // no label in its window simply uses up one of the ten tries.
                    if (level is not null && !seenLevels.Add(level))
                    {
                        cycleComplete = true;
                        break;
                    }
                }

                // The walk does not store what it sees; the parsed result comes only from the full
                // buffer after the PTY closes. The walk exists so that every row and level gets
                // drawn into that buffer.
                _logger.Debug(
                    "Model picker probe walk row {Row}: seenLevels=[{Levels}], cycleComplete={Cycle}, unsupportedSeen={Unsupported}",
                    row,
                    string.Join(",", seenLevels),
                    cycleComplete,
                    unsupportedSeen);
            }

            // Gives the last repaint time to reach the buffer before disposal closes the stream.
            await DelayAsync(FinalDrainDelay, ct).ConfigureAwait(false);
        }
        finally
        {
            // A throw from Dispose is logged and does not replace the result being returned.
            try { pty?.Dispose(); } catch (Exception ex) { _logger.Debug(ex, "Model picker probe PTY dispose threw."); }
        }

        // Decode the snapshot through UTF-8 + ANSI-strip first so the parser
        // sees clean text, not raw control codes.
        var bufferText = ProbeAnsiHelpers.DecodeBytes(GetBufferSnapshot());
        // Parsing runs after the PTY is torn down, over every byte captured, including all the
        // repaints from the walk.
        var parsed = ModelPickerParser.Parse(bufferText, null);

        if (parsed is null)
        {
            // Parser rejected the buffer — dump it to disk so there is a real
            // sample to look at, then surface as Failure.
            var stamp = _clock.UtcNow.ToString("yyyyMMddTHHmmss");
            DumpBufferToFile($"probe-model-picker-ring-parse-failed-{stamp}.txt");
            _logger.Warning(
                "Model picker probe: parser returned null. Buffer dump written.");
            return ModelPickerProbeResult.Failure(
                "Could not parse the model picker output — see the Ixberix log.");
        }

        _logger.Information(
            "Model picker probe parsed: models=[{Models}], recommendedModel={Recommended}, recommendedEffort={DefaultEffort}, perModelEfforts=[{Per}]",
            string.Join(",", parsed.Models.Select(m => m.Alias)),
            parsed.RecommendedModelAlias ?? "(none)",
            parsed.RecommendedEffortLevel ?? "(none)",
            string.Join("; ", parsed.Models.Select(m => $"{m.Alias}:{string.Join("/", m.EffortLevels)}")));

        return parsed;
    }

    /// <summary>
    /// Background drain for the PTY output stream. Runs until the token
    /// fires or the stream ends; cancellation is swallowed and other errors
    /// are logged.
    /// </summary>
    private async Task DrainOutputAsync(IPtySession pty, CancellationToken ct)
    {
        try
        {
            await foreach (var chunk in pty.Output.ReadAllAsync(ct).ConfigureAwait(false))
            {
                AppendToBuffer(chunk.Span);
            }
        }
        catch (OperationCanceledException) { /* expected on dispose/shutdown */ }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Model picker probe output drain terminated.");
        }
    }

    /// <summary>
    /// Pushes a chunk of bytes into the shared buffer.
    /// </summary>
    private void AppendToBuffer(ReadOnlySpan<byte> data)
    {
        lock (_bufferLock)
        {
            foreach (var b in data)
            {
                _buffer.Add(b);
            }
        }
    }

    /// <summary>
    /// Returns a snapshot of the accumulated output buffer. The copy is
    /// intentional — callers operate on a stable slice while the drain task
    /// keeps appending.
    /// </summary>
    private byte[] GetBufferSnapshot()
    {
        lock (_bufferLock)
        {
            return _buffer.ToArray();
        }
    }

    /// <summary>
    /// Total number of bytes written into the buffer so far; used as the
    /// start offset for the "since" scans.
    /// </summary>
    private int GetBufferLength()
    {
        lock (_bufferLock)
        {
            return _buffer.Count;
        }
    }

    /// <summary>
    /// True iff the decoded buffer contains <paramref name="target"/>.
    /// </summary>
    private bool BufferContainsText(string target)
    {
        // The raw bytes have ANSI codes between glyphs, so decode first and
        // search the clean text.
        return ProbeAnsiHelpers.DecodeBytes(GetBufferSnapshot()).Contains(
            target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the last effort-level label in the buffer at or after
    /// <paramref name="startOffset"/>, lower-cased, or null when none is present.
    /// </summary>
    private string? ScanLatestEffortLevelSince(int startOffset)
    {
        var bytes = GetBufferSnapshot();
        // A negative offset scans the whole buffer; an offset at or past the
        // tail means nothing new has arrived.
        if (startOffset < 0) startOffset = 0;
        // Also covers an empty buffer, and an offset left from before the buffer held that much.
        if (startOffset >= bytes.Length) return null;
        var since = new byte[bytes.Length - startOffset];
        Array.Copy(bytes, startOffset, since, 0, since.Length);
        var decoded = ProbeAnsiHelpers.DecodeBytes(since);
        var matches = s_walkEffortPattern.Matches(decoded);
        if (matches.Count == 0) return null;
        // Take the LAST match in the fresh window — it reflects the current
        // selection.
        var level = matches[^1].Groups["level"].Value;
        // Lower-casing makes the labels match case-insensitively with seenLevels and with each
        // other across repaints.
        return level.ToLowerInvariant();
    }

    /// <summary>
    /// True iff the buffer at or after <paramref name="startOffset"/> contains
    /// "not support" — the signal that the selected effort level is not
    /// available for the current model.
    /// </summary>
    private bool BufferContainsUnsupportedSince(int startOffset)
    {
        var bytes = GetBufferSnapshot();
        if (startOffset < 0) startOffset = 0;
        if (startOffset >= bytes.Length) return false;
        var since = new byte[bytes.Length - startOffset];
        Array.Copy(bytes, startOffset, since, 0, since.Length);
        return ProbeAnsiHelpers.DecodeBytes(since).Contains("not support", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Polls until <paramref name="target"/> appears in the drained output
    /// buffer or <paramref name="timeout"/> elapses.
    /// </summary>
    private async Task<bool> WaitForBufferTextAsync(string target, TimeSpan timeout, CancellationToken ct)
    {
        // A zero or negative timeout makes one immediate check with no polling.
        if (timeout <= TimeSpan.Zero)
        {
            return BufferContainsText(target);
        }

        var deadline = _clock.UtcNow + timeout;
        // Each poll decodes the whole buffer again, so a poll costs time in proportion to all
        // output so far.
        while (_clock.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (BufferContainsText(target))
            {
                return true;
            }

            // Cancellation during the delay throws OperationCanceledException, which StartAsync
            // swallows.
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }

        return false;
    }

    private static Task DelayAsync(TimeSpan delay, CancellationToken ct)
        => delay > TimeSpan.Zero ? Task.Delay(delay, ct) : Task.CompletedTask;

    /// <summary>
    /// Dump the buffer to a diagnostic file under the board's data root.
    /// Failures here are logged and swallowed.
    /// </summary>
    private void DumpBufferToFile(string fileName)
    {
        try
        {
            var root = PersistencePaths.LocalDataRoot;
            Directory.CreateDirectory(root);
            // Decode through UTF-8 + ANSI-strip so the dump is readable text.
            var text = ProbeAnsiHelpers.DecodeBytes(GetBufferSnapshot());
            File.WriteAllText(Path.Combine(root, fileName), text, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Model picker probe: failed to write buffer dump.");
        }
    }

    /// <summary>
    /// Marshal the result event onto the UI thread via
    /// <see cref="IDispatcher"/>; the <c>TryEnqueue</c> return value is
    /// deliberately discarded.
    /// </summary>
    private void FireResultChanged(ModelPickerProbeResult result)
    {
        // If the enqueue fails, for example after the dispatcher has shut down, the event is
        // silently lost, but CurrentResult was already set before this call.
        _dispatcher.TryEnqueue(() => ResultChanged?.Invoke(result));
    }

    /// <summary>
    /// Test-friendly setter for the current probe result. Does not raise
    /// <see cref="ResultChanged"/>.
    /// </summary>
    internal void InjectResultForTest(ModelPickerProbeResult result)
    {
        _current = result;
    }

    /// <summary>
    /// Poll interval between output-buffer checks.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Raw-byte CSI arrow-key sequences sent to the picker.
    /// </summary>
    private static readonly byte[] s_arrowDownBytes = "\x1b[B"u8.ToArray();
    private static readonly byte[] s_arrowRightBytes = "\x1b[C"u8.ToArray();

    /// <summary>
    /// Compiled <see cref="Regex"/> for the walker's effort-level extraction:
    /// a marker glyph followed by the level name, case-insensitive.
    /// </summary>
    private static readonly Regex s_walkEffortPattern = new(
        @"[○◐●◉◈]\s+(?<level>x?(?:Low|Medium|High|Max))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
