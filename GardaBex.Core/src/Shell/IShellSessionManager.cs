using GardaBex.ConPty;

namespace GardaBex.Core.Shell;

/// <summary>
/// Spawns and tracks the per-session shell child behind the Shell tab.
/// </summary>
public interface IShellSessionManager : IAsyncDisposable
{
    /// <summary>
    /// Gets the shell child already spawned for <paramref name="sessionId"/>,
    /// or spawns one from <paramref name="shellCommand"/>/<paramref name="workingDirectory"/>.
    /// </summary>
    Task<ShellSpawnResult> GetOrCreateAsync(
        Guid sessionId,
        string shellCommand,
        string workingDirectory,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the already-spawned shell child for <paramref name="sessionId"/>,
    /// or <c>null</c> when none has been spawned yet.
    /// </summary>
    IPtySession? TryGet(Guid sessionId);

    /// <summary>
    /// Replaces <paramref name="sessionId"/>'s shell child with a fresh spawn.
    /// </summary>
    Task<ShellSpawnResult> ResetAsync(
        Guid sessionId,
        string shellCommand,
        string workingDirectory,
        CancellationToken ct = default);

    /// <summary>
    /// Closes <paramref name="sessionId"/>'s shell child and stops tracking it.
    /// </summary>
    Task RemoveAsync(Guid sessionId);
}
