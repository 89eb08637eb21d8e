using System.Threading.Channels;
using GardaBex.ConPty;

namespace GardaBex.Tests.Core;

/// <summary>
/// Stands in for the pseudo-terminal where the test runs no real program: every spawn returns this
/// one session, which records the options it was spawned with and the bytes written to it.
/// </summary>
internal sealed class RecordingPty : IPtySessionFactory, IPtySession
{
    public readonly List<PtySpawnOptions> Spawned = [];
    public readonly MemoryStream Written = new();

    public Task<IPtySession> SpawnAsync(PtySpawnOptions options, CancellationToken ct)
    {
        Spawned.Add(options);
        return Task.FromResult<IPtySession>(this);
    }

    public int ProcessId => 1;
    public bool IsRunning => true;
    public int? ExitCode => null;
    public bool KilledForcibly => false;
    public ChannelReader<ReadOnlyMemory<byte>> Output { get; } = Channel.CreateUnbounded<ReadOnlyMemory<byte>>().Reader;

    public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        Written.Write(data.Span);
        return Task.CompletedTask;
    }

    public Task ResizeAsync(short columns, short rows, CancellationToken ct = default) => Task.CompletedTask;
    public Task StopAsync(TimeSpan grace, CancellationToken ct) => Task.CompletedTask;
    public void Dispose() { }
}
