/*
 * Supplies a new loopback HTTP listener on each Create call.
 */
namespace GardaBex.Identity;

public sealed class DefaultLoopbackHttpListenerFactory : ILoopbackHttpListenerFactory
{
    /// <summary>
    /// Each call constructs a listener, which binds a port at once, so every result must be
    /// disposed to free that port.
    /// </summary>
    public ILoopbackHttpListener Create() => new LoopbackHttpListener();
}
