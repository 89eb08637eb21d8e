/*
 * Raised when input or resizing is attempted after the process has exited, or when a write cannot
 * go through because the session's streams or queue are closed.
 */
namespace GardaBex.ConPty;

public sealed class PtySessionClosedException : Exception
{
    public PtySessionClosedException() : base("The PTY session has been closed.") { }

    public PtySessionClosedException(string message) : base(message) { }

    public PtySessionClosedException(string message, Exception innerException) : base(message, innerException) { }
}
