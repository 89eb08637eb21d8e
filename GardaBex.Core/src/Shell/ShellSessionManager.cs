using GardaBex.ConPty;
using Serilog;

namespace GardaBex.Core.Shell;

/// <summary>
/// Owns at most one shell per work session, alongside that session's chat agent. Spawns the
/// shell the first time <see cref="GetOrCreateAsync"/> is called for a session, then reuses the
/// same <see cref="IPtySession"/> across every subsequent call for that session.
///
/// No initial command is ever sent to the shell, and the environment it is spawned with drops
/// the agent-only theme / alt-screen knobs — see <see cref="BuildShellEnvironment"/>.
///
/// Spawn failures are surfaced to the caller as a typed <see cref="ShellSpawnResult"/> rather than
/// thrown — the UI can show a friendly "couldn't start powershell.exe" message and a
/// per-session retry path (<see cref="ResetAsync"/>) without the manager itself needing any UI
/// dependency. Every method is serialised through <see cref="_gate"/> so two requests for the same
/// session can't end up spawning two separate shells.
/// </summary>
public sealed class ShellSessionManager : IShellSessionManager, IAsyncDisposable
{
    /// <summary>
    /// Short enough that ResetAsync and RemoveAsync return quickly; a shell still running after
    /// this is ended by Dispose in StopAndDisposeAsync.
    /// </summary>
    private static readonly TimeSpan StopGrace = TimeSpan.FromMilliseconds(300);

    private readonly IPtySessionFactory _ptyFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// A single-slot gate rather than a lock because the guarded sections await spawn and stop
    /// calls, and a lock cannot be held across an await.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Keyed by session id; only successfully spawned shells are stored, so a failed spawn leaves
    /// no entry and the next call tries again.
    /// </summary>
    private readonly Dictionary<Guid, IPtySession> _shells = new();
    /// <summary>
    /// Set only under the gate; once true, every spawn path returns a failure instead of creating a
    /// shell that nothing would dispose.
    /// </summary>
    private bool _disposed;

    public ShellSessionManager(IPtySessionFactory ptyFactory, ILogger logger)
    {
        _ptyFactory = ptyFactory ?? throw new ArgumentNullException(nameof(ptyFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Reads the current shell for <paramref name="sessionId"/>, null if none.</summary>
    public IPtySession? TryGet(Guid sessionId)
    {
        // Hold _gate briefly so a read can't interleave with a spawn or removal in progress and
        // always sees the shell that the last completed call stored.
        _gate.Wait();
        try
        {
            return _shells.TryGetValue(sessionId, out var pty) ? pty : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ShellSpawnResult> GetOrCreateAsync(
        Guid sessionId,
        string shellCommand,
        string workingDirectory,
        CancellationToken ct = default)
    {
        // The cancellation token only bounds the wait for the gate and the spawn; once the gate is
        // acquired, the finally block always releases it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return ShellSpawnResult.Failure("The shell service is shutting down.");
            }

            // An existing entry is returned without checking whether that process has exited;
            // ResetAsync is the path that replaces it.
            if (_shells.TryGetValue(sessionId, out var existing))
            {
                return ShellSpawnResult.Running(existing);
            }

            var spawn = await SpawnAsync(sessionId, shellCommand, workingDirectory, ct).ConfigureAwait(false);
            if (spawn.Pty is not null)
            {
                _shells[sessionId] = spawn.Pty;
            }
            return spawn;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ShellSpawnResult> ResetAsync(
        Guid sessionId,
        string shellCommand,
        string workingDirectory,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return ShellSpawnResult.Failure("The shell service is shutting down.");
            }

            // The old shell is removed from the map before it is stopped, so even if stopping
            // fails the map never points at a disposed shell.
            if (_shells.TryGetValue(sessionId, out var previous))
            {
                _shells.Remove(sessionId);
                await StopAndDisposeAsync(sessionId, previous).ConfigureAwait(false);
            }

            // If this spawn fails, the session is left with no shell at all, because the previous
            // one has already been disposed.
            var spawn = await SpawnAsync(sessionId, shellCommand, workingDirectory, ct).ConfigureAwait(false);
            if (spawn.Pty is not null)
            {
                _shells[sessionId] = spawn.Pty;
            }
            return spawn;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveAsync(Guid sessionId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Removing a session that has no shell does nothing, so repeated removes are harmless.
            if (!_shells.TryGetValue(sessionId, out var pty))
            {
                return;
            }
            _shells.Remove(sessionId);
            await StopAndDisposeAsync(sessionId, pty).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }
            // Set before the shells are stopped so that calls waiting on the gate see the shutdown
            // once it is released.
            _disposed = true;
            foreach (var (sessionId, pty) in _shells)
            {
                await StopAndDisposeAsync(sessionId, pty).ConfigureAwait(false);
            }
            _shells.Clear();
        }
        finally
        {
            _gate.Release();
            // The gate is disposed right after it is released, so any call made after DisposeAsync
            // throws ObjectDisposedException instead of returning the shutdown failure.
            _gate.Dispose();
        }
    }

    private async Task<ShellSpawnResult> SpawnAsync(
        Guid sessionId,
        string shellCommand,
        string workingDirectory,
        CancellationToken ct)
    {
        // A blank or null command falls back to powershell.exe; anything else is trimmed and used
        // as the full command line.
        var command = string.IsNullOrWhiteSpace(shellCommand) ? "powershell.exe" : shellCommand.Trim();

        // Defensive: the caller should already have resolved a usable directory, but a work
        // session that's never been re-opened after its directory was deleted on disk would
        // otherwise spawn PowerShell in C:\Windows — silently letting `git status` succeed
        // somewhere surprising.
        if (string.IsNullOrWhiteSpace(workingDirectory) || !Directory.Exists(workingDirectory))
        {
            _logger.Warning(
                "ShellSessionManager: not spawning shell for session {SessionId} — " +
                "working directory is blank or missing on disk ({Dir}).",
                sessionId, workingDirectory ?? "(null)");
            return ShellSpawnResult.Failure(
                $"The working directory no longer exists:\n{workingDirectory}");
        }

        var options = new PtySpawnOptions
        {
            CommandLine = command,
            WorkingDirectory = workingDirectory,
            Environment = BuildShellEnvironment(),
        };

        try
        {
            var pty = await _ptyFactory.SpawnAsync(options, ct).ConfigureAwait(false);
            _logger.Debug(
                "ShellSessionManager: spawned shell '{Command}' (pid {Pid}) for session {SessionId} in {Dir}.",
                command, pty.ProcessId, sessionId, workingDirectory);
            return ShellSpawnResult.Running(pty);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failure result, so a cancelled
            // request is not shown to the user as a spawn error.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex,
                "ShellSessionManager: failed to spawn shell '{Command}' for session {SessionId} in {Dir}.",
                command, sessionId, workingDirectory);
            // The inner exception's message is preferred, since a wrapper's message is usually
            // less specific about what went wrong.
            var inner = ex.InnerException ?? ex;
            return ShellSpawnResult.Failure($"Couldn't start \"{command}\":\n{inner.Message}");
        }
    }

    private async Task StopAndDisposeAsync(Guid sessionId, IPtySession pty)
    {
        // Graceful first, with a short grace period so closing a session for real
        // (ResetAsync / remove) feels instant. Dispose handles the rest if the shell
        // ignored the polite stop.
        try
        {
            // CancellationToken.None is passed so teardown cannot be cut short; StopGrace alone
            // limits how long this waits.
            await pty.StopAsync(StopGrace, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ShellSessionManager: StopAsync threw for session {SessionId} shell.", sessionId);
        }

        try
        {
            // Runs even when StopAsync threw, so a shell that failed to stop politely is still
            // released.
            pty.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ShellSessionManager: Dispose threw for session {SessionId} shell.", sessionId);
        }
    }

    /// <summary>
    /// Builds the environment block the shell PTY is spawned with. Starts from a clone of the
    /// host process's own environment, forces <c>TERM=xterm-256color</c>, then deletes the
    /// knobs that belong to the agent or the host rather than the shell:
    ///
    /// <list type="bullet">
    ///   <item><c>COLORFGBG</c> — would make the shell's default ANSI palette follow the
    ///         dark theme.</item>
    ///   <item><c>CLAUDE_CODE_ALT_SCREEN_FULL_REPAINT</c> — meant for the agent PTY only.</item>
    ///   <item><c>WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS</c> — host browser settings that must not
    ///         leak into anything started from the shell.</item>
    /// </list>
    ///
    /// All other environment variables come through the clone untouched.
    /// </summary>
    internal static Dictionary<string, string> BuildShellEnvironment()
    {
        // Case-insensitive because env var names are case-insensitive on Windows, even though
        // .NET's Environment.GetEnvironmentVariables() reports them in whatever casing the
        // parent process used.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Entries that are not string pairs are skipped instead of throwing.
            if (entry.Key is string name && entry.Value is string value)
            {
                env[name] = value;
            }
        }

        // Set after the clone so it replaces any inherited TERM.
        env["TERM"] = "xterm-256color";
        env.Remove("COLORFGBG");
        env.Remove("CLAUDE_CODE_ALT_SCREEN_FULL_REPAINT");
        env.Remove("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
        return env;
    }
}
