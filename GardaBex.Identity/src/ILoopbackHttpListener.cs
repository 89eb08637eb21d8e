/*
 * Receives the browser's redirect at CallbackUri within a timeout; the factory creates disposable
 * listeners on demand.
 */
namespace GardaBex.Identity;

public interface ILoopbackHttpListener : IDisposable
{
    string CallbackUri { get; }
    Task<LoopbackCallback> WaitForCallbackAsync(TimeSpan timeout, CancellationToken ct = default);
}

public interface ILoopbackHttpListenerFactory
{
    ILoopbackHttpListener Create();
}
