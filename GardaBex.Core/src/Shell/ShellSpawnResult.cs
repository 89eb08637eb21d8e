using GardaBex.ConPty;

namespace GardaBex.Core.Shell;

/// <summary>
/// Outcome of <see cref="ShellSessionManager.GetOrCreateAsync"/> /
/// <see cref="ShellSessionManager.ResetAsync"/>. On success, <see cref="Pty"/> is the shell that
/// the user sees; on failure, <see cref="Error"/> is a short user-presentable
/// message the UI can display without leaking an exception's stack trace.
/// </summary>
public sealed record ShellSpawnResult
{
    /// <summary>
    /// Exactly one of Pty and Error is set, because the two factory methods below are the only way
    /// to build a result.
    /// </summary>
    public IPtySession? Pty { get; private init; }

    public string? Error { get; private init; }

    /// <summary>
    /// Callers should test this rather than Error; a failure can only be created through Failure,
    /// which always sets a message.
    /// </summary>
    public bool HasShell => Pty is not null;

    public static ShellSpawnResult Running(IPtySession pty) => new() { Pty = pty };

    public static ShellSpawnResult Failure(string error) => new() { Error = error };
}
