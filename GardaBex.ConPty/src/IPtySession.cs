/*
 * Contract for a process running under a pseudo-terminal: its exit state, raw output bytes as a
 * channel, queued input writes, resizing and a graceful stop that can end in a kill.
 */
using System.Threading.Channels;

namespace GardaBex.ConPty;

public interface IPtySession : IDisposable
{
    int ProcessId { get; }

    bool IsRunning { get; }

    int? ExitCode { get; }

    bool KilledForcibly { get; }

    ChannelReader<ReadOnlyMemory<byte>> Output { get; }

    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default);

    Task ResizeAsync(short columns, short rows, CancellationToken ct = default);

    Task StopAsync(TimeSpan grace, CancellationToken ct);
}
