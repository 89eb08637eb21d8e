/*
 * Receives hook events from another process over an inbound named pipe and raises
 * HookEventReceived for each one. The pipe name is built from the correlator GUID. Start launches
 * a background loop that waits for a client, reads newline-delimited JSON and deserializes each
 * line into a HookEvent. When a client leaves, the loop resets the pipe and waits for the next
 * one. DisposeAsync cancels the shared token, awaits the loop, and only then disposes the pipe and
 * token source.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using GardaBex.HookHelper;
using Serilog;

namespace GardaBex.Core.HookChannel;

public class HookChannelServer : IAsyncDisposable
{
    private readonly NamedPipeServerStream _pipe;
    private readonly CancellationTokenSource _cts = new();
    private readonly ILogger _logger;
    private Task? _loopTask;

    public Guid Correlator { get; }
    public string PipeName { get; }

    public event EventHandler<HookEvent>? HookEventReceived;

    public HookChannelServer(Guid correlator, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        Correlator = correlator;
        // A connecting client must use this exact name, the prefix followed by the GUID's default
        // hyphenated form.
        PipeName = $"gardabex-{correlator}";
        _logger = logger;

        // A single inbound server instance means one client at a time; the loop reuses this one
        // stream for every connection.
        _pipe = new NamedPipeServerStream(
            PipeName,
            PipeDirection.In,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
    }

    public virtual void Start()
    {
        // The loop runs on the thread pool, so HookEventReceived handlers run there rather than on
        // the caller's thread.
        _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first unblocks a pending connection wait or line read, so the await below can
        // finish.
        await _cts.CancelAsync().ConfigureAwait(false);

        if (_loopTask != null)
        {
            try
            {
                await _loopTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected — loop exits on cancellation.
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "HookChannelServer loop ended with error during disposal");
            }
        }

        // The pipe is disposed only after the loop has ended, so the loop never touches a disposed
        // stream.
        _pipe.Dispose();
        _cts.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                // leaveOpen keeps the pipe usable after this reader is disposed at the end of each
                // connection.
                using var reader = new StreamReader(_pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
                string? line;
                // A null line means the client closed its end.
                while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    try
                    {
                        var ev = JsonSerializer.Deserialize<HookEvent>(line, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                        // A line reading "null" yields no event, and a malformed line is only
                        // logged, so one bad message does not end the connection.
                        if (ev != null)
                            HookEventReceived?.Invoke(this, ev);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "HookChannelServer: failed to deserialize line on pipe {PipeName}", PipeName);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal — reader/loop cancelled on disposal.
                break;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "HookChannelServer: error reading from pipe {PipeName}", PipeName);
            }
            finally
            {
                try
                {
                    // Disconnecting lets WaitForConnectionAsync accept the next client on the same
                    // stream.
                    _pipe.Disconnect();
                }
                catch
                {
                    // Ignore disconnect errors on already-closed pipes.
                }
            }
        }
    }
}
