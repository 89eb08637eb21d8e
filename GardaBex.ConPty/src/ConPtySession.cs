/*
 * Wraps a spawned pseudo-terminal connection as a session with two background threads. The reader
 * thread copies terminal output into a bounded channel that callers drain through Output. The
 * writer thread takes queued WriteAsync requests and writes them to the connection's input stream,
 * completing each request's task. The exit event, or a non-blocking exit check at construction,
 * records the exit code and completes an exit task. StopAsync waits on that task after sending
 * Ctrl+C and calls Kill if the grace period lapses. Dispose cancels both pumps, completes both
 * channels, disposes the connection and joins the threads with a timeout.
 */
using System.Threading.Channels;
using Porta.Pty;

namespace GardaBex.ConPty;

public sealed class ConPtySession : IPtySession
{
    /// <summary>
    /// StopAsync sends this byte as a Ctrl+C keystroke to ask the child to stop before it is
    /// killed.
    /// </summary>
    private const byte CtrlC = 0x03;
    private const int IoBufferSize = 4096;
    /// <summary>
    /// How long StopAsync keeps waiting for the exit event after calling Kill.
    /// </summary>
    private const int PostKillGraceMs = 2000;
    /// <summary>
    /// Upper bound for each thread join in Dispose, so a pump that is still blocked cannot hold up
    /// disposal without limit.
    /// </summary>
    private const int ThreadJoinTimeoutMs = 2000;

    private readonly IPtyConnection _connection;
    private readonly Channel<ReadOnlyMemory<byte>> _outputChannel;
    private readonly Channel<WriteRequest> _writeChannel;
    private readonly Thread _readerThread;
    private readonly Thread _writerThread;
    private readonly CancellationTokenSource _pumpCts;
    /// <summary>
    /// Completed with the exit code; continuations run asynchronously, so the thread raising the
    /// exit event does not run StopAsync's remainder.
    /// </summary>
    private readonly TaskCompletionSource<int> _exitTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _exitCode;
    /// <summary>
    /// 0 while running and 1 after OnExit; it is an int so it can go through Volatile.Read and
    /// Volatile.Write.
    /// </summary>
    private int _hasExited;
    private bool _killedForcibly;
    private bool _disposed;

    internal ConPtySession(IPtyConnection connection)
    {
        _connection = connection;
        // Attached before the threads start and before the WaitForExit(0) check below.
        _connection.ProcessExited += (_, args) => OnExit(args.ExitCode);

        // Holds up to 256 chunks of at most 4096 bytes each. When it is full the reader thread
        // waits, so a consumer that stops draining Output stalls terminal reads instead of growing
        // memory.
        _outputChannel = Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(256)
        {
            SingleReader  = false,
            SingleWriter  = true,
            FullMode      = BoundedChannelFullMode.Wait,
        });

        // Unbounded, so WriteAsync's TryWrite fails only after Dispose completes the writer. Many
        // callers may enqueue, but only the writer thread reads, so data reaches the stream in
        // enqueue order.
        _writeChannel = Channel.CreateUnbounded<WriteRequest>(new UnboundedChannelOptions
        {
            SingleReader  = true,
            SingleWriter  = false,
        });

        _pumpCts = new CancellationTokenSource();

        _readerThread = new Thread(ReaderLoop) { IsBackground = true, Name = $"conpty-reader-{_connection.Pid}" };
        _writerThread = new Thread(WriterLoop) { IsBackground = true, Name = $"conpty-writer-{_connection.Pid}" };

        _readerThread.Start();
        _writerThread.Start();

        // A zero timeout checks without blocking; if the process has already exited, the exit
        // state is recorded now.
        if (_connection.WaitForExit(0))
        {
            OnExit(_connection.ExitCode);
        }
    }

    public int ProcessId => _connection.Pid;

    public bool IsRunning => Volatile.Read(ref _hasExited) == 0;

    /// <summary>
    /// OnExit writes the code before the flag, so a reader that sees the flag also sees the code.
    /// </summary>
    public int? ExitCode => Volatile.Read(ref _hasExited) == 1 ? Volatile.Read(ref _exitCode) : null;

    public bool KilledForcibly => Volatile.Read(ref _killedForcibly);

    public ChannelReader<ReadOnlyMemory<byte>> Output => _outputChannel.Reader;

    /// <summary>
    /// The returned task completes only after the writer thread has written and flushed the data.
    /// The token is checked when the request is dequeued, not while it waits in the queue.
    /// </summary>
    public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Volatile.Read(ref _hasExited) == 1)
        {
            throw new PtySessionClosedException();
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_writeChannel.Writer.TryWrite(new WriteRequest(data, tcs, ct)))
        {
            throw new PtySessionClosedException();
        }

        return tcs.Task;
    }

    public Task ResizeAsync(short columns, short rows, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Volatile.Read(ref _hasExited) == 1)
        {
            throw new PtySessionClosedException();
        }

        // The resize itself is synchronous, so the token is only checked once before it.
        ct.ThrowIfCancellationRequested();
        _connection.Resize(columns, rows);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns at once if the process has already exited. Otherwise it sends Ctrl+C, waits up to
    /// grace for the exit, then kills and waits up to PostKillGraceMs more. It can return while the
    /// process is still running if neither wait sees the exit, and cancellation of ct propagates
    /// from the waits.
    /// </summary>
    public async Task StopAsync(TimeSpan grace, CancellationToken ct)
    {
        if (Volatile.Read(ref _hasExited) == 1)
        {
            return;
        }

        try
        {
            var ctrlC = new byte[] { CtrlC };
            // Awaiting the write starts the grace period only after Ctrl+C has been flushed; a
            // closed or disposed session goes straight to waiting.
            await WriteAsync(ctrlC, ct).ConfigureAwait(false);
        }
        catch (PtySessionClosedException)
        {
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            await _exitTcs.Task.WaitAsync(grace, ct).ConfigureAwait(false);
            return;
        }
        catch (TimeoutException)
        {
            try
            {
                _connection.Kill();
                // Set only if Kill did not throw; a swallowed InvalidOperationException leaves the
                // flag false.
                Volatile.Write(ref _killedForcibly, true);
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                await _exitTcs.Task.WaitAsync(TimeSpan.FromMilliseconds(PostKillGraceMs), ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
            }
        }
    }

    /// <summary>
    /// Cancelling first ends the writer's WaitToReadAsync and the reader's blocked channel write.
    /// Completing the channels then makes further WriteAsync calls fail and ends Output. The
    /// connection is disposed before the joins, and the token source is disposed last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        SafeCancel(_pumpCts);
        _writeChannel.Writer.TryComplete();
        _outputChannel.Writer.TryComplete();
        SafeDispose(_connection);
        SafeJoin(_readerThread);
        SafeJoin(_writerThread);
        SafeDispose(_pumpCts);
    }

    /// <summary>
    /// Can be reached from both the exit event and the constructor's check; the exit task keeps
    /// only the first result.
    /// </summary>
    private void OnExit(int code)
    {
        Volatile.Write(ref _exitCode, code);
        Volatile.Write(ref _hasExited, 1);
        _exitTcs.TrySetResult(code);
    }

    /// <summary>
    /// Runs on its own thread, blocking in Read and copying each chunk into the output channel. It
    /// stops on a zero-byte read, a stream error, disposal, cancellation or a closed channel. In
    /// every case the finally completes the output channel so Output readers see the end.
    /// </summary>
    private void ReaderLoop()
    {
        var scratch = new byte[IoBufferSize];
        try
        {
            while (!_pumpCts.IsCancellationRequested)
            {
                int read;
                try
                {
                    read = _connection.ReaderStream.Read(scratch, 0, scratch.Length);
                }
                catch (IOException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                if (read <= 0)
                {
                    return;
                }

                // A copy is needed because scratch is reused for the next read while this chunk
                // may still sit in the channel; a 10-byte read yields a new 10-byte array.
                var chunk = scratch.AsSpan(0, read).ToArray();
                try
                {
                    // Blocks this thread while the channel is full; the token lets Dispose break
                    // the wait.
                    _outputChannel.Writer.WriteAsync(chunk, _pumpCts.Token).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ChannelClosedException)
                {
                    return;
                }
            }
        }
        finally
        {
            _outputChannel.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Waits for queued requests and handles them one at a time in order on this thread, exiting
    /// when the channel completes or the token is cancelled. The finally fails any requests still
    /// queued with PtySessionClosedException so their callers are not left waiting.
    /// </summary>
    private void WriterLoop()
    {
        var reader = _writeChannel.Reader;
        try
        {
            while (true)
            {
                bool hasMore;
                try
                {
                    hasMore = reader.WaitToReadAsync(_pumpCts.Token).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ChannelClosedException)
                {
                    return;
                }

                if (!hasMore)
                {
                    return;
                }

                while (reader.TryRead(out var req))
                {
                    ProcessWrite(req);
                }
            }
        }
        finally
        {
            while (reader.TryRead(out var leftover))
            {
                leftover.Tcs.TrySetException(new PtySessionClosedException());
            }
        }
    }

    /// <summary>
    /// The request's task is set on each path: canceled if its token fired while queued, closed if
    /// the process has exited, otherwise the result of writing and flushing. IO and disposal errors
    /// become PtySessionClosedException; any other error passes through as is.
    /// </summary>
    private void ProcessWrite(WriteRequest req)
    {
        if (req.Ct.IsCancellationRequested)
        {
            req.Tcs.TrySetCanceled(req.Ct);
            return;
        }

        if (Volatile.Read(ref _hasExited) == 1)
        {
            req.Tcs.TrySetException(new PtySessionClosedException());
            return;
        }

        try
        {
            _connection.WriterStream.Write(req.Data.Span);
            _connection.WriterStream.Flush();
            req.Tcs.TrySetResult();
        }
        catch (IOException io)
        {
            req.Tcs.TrySetException(new PtySessionClosedException("Write failed because the PTY session has closed.", io));
        }
        catch (ObjectDisposedException od)
        {
            req.Tcs.TrySetException(new PtySessionClosedException("Write failed because the PTY session has closed.", od));
        }
        catch (Exception ex)
        {
            req.Tcs.TrySetException(ex);
        }
    }

    /// <summary>
    /// Best-effort helpers for Dispose that swallow every exception, so one failing step does not
    /// skip the rest.
    /// </summary>
    private static void SafeCancel(CancellationTokenSource cts)
    {
        try { cts.Cancel(); } catch { }
    }

    private static void SafeDispose(IDisposable disposable)
    {
        try { disposable.Dispose(); } catch { }
    }

    private static void SafeJoin(Thread thread)
    {
        try { thread.Join(ThreadJoinTimeoutMs); } catch { }
    }

    /// <summary>
    /// One queued write: the bytes, the completion source whose task WriteAsync returned, and the
    /// caller's token.
    /// </summary>
    private readonly record struct WriteRequest(
        ReadOnlyMemory<byte> Data,
        TaskCompletionSource Tcs,
        CancellationToken Ct);
}
