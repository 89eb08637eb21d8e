/*
 * Abstraction for starting a process under a pseudo-terminal and returning its session.
 */
namespace GardaBex.ConPty;

public interface IPtySessionFactory
{
    Task<IPtySession> SpawnAsync(PtySpawnOptions options, CancellationToken ct);
}
