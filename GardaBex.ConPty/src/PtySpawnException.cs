/*
 * Signals that a process could not be started, carrying the underlying error as its inner
 * exception when one is given.
 */
namespace GardaBex.ConPty;

public sealed class PtySpawnException : Exception
{
    public PtySpawnException(string message) : base(message) { }

    public PtySpawnException(string message, Exception innerException) : base(message, innerException) { }
}
