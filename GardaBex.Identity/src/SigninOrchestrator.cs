/*
 * Exception types that separate a cancelled sign-in from a failed one; the failed type can carry
 * the underlying exception.
 */
using System.Net.WebSockets;
using Serilog;

namespace GardaBex.Identity;

public sealed class SignInCancelledException : Exception
{
    public SignInCancelledException(string message) : base(message) { }
}

public sealed class SignInFailedException : Exception
{
    public SignInFailedException(string message) : base(message) { }
    public SignInFailedException(string message, Exception inner) : base(message, inner) { }
}
