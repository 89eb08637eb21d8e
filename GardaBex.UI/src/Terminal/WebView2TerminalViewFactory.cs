using Microsoft.UI.Dispatching;
using Serilog;

namespace GardaBex.UI.Terminal;

/// <summary>
/// Creates <see cref="WebView2TerminalView"/> instances for the WebView2 backend.
/// </summary>
public sealed class WebView2TerminalViewFactory : ITerminalViewFactory, IDisposable
{
    private readonly ILogger _logger;
    private readonly IDispatcher _dispatcher;
    private int _disposed;
    /// <summary>
    /// A plain field, read when Create runs. Changing it affects only views created afterwards.
    /// </summary>
    private bool _initialSubmitInverted;

    /// <param name="initialSubmitInverted">
    /// Seeds the next created view's submit mode (see
    /// <see cref="ITerminalView.SetSubmitMode"/>).
    /// </param>
    public WebView2TerminalViewFactory(ILogger logger, IDispatcher dispatcher, bool initialSubmitInverted = false)
    {
        _logger = logger;
        _dispatcher = dispatcher;
        _initialSubmitInverted = initialSubmitInverted;
    }

    /// <summary>
    /// See <see cref="ITerminalViewFactory.SetInitialSubmitInverted"/>.
    /// </summary>
    public void SetInitialSubmitInverted(bool inverted)
    {
        _initialSubmitInverted = inverted;
    }

    /// <summary>
    /// Creates a fresh <see cref="WebView2TerminalView"/>. The view carries no
    /// session id of its own; <see cref="ITerminalView.SetContextRouting"/> and
    /// <see cref="ITerminalView.Attach"/> bind each instance to its session.
    /// </summary>
    public ITerminalView Create()
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, this);
        // A new view per call, and the caller owns disposing it. The factory does not track the
        // views it creates.
        return new WebView2TerminalView(_logger, _dispatcher, _initialSubmitInverted);
    }

    public void Dispose()
    {
        // The factory itself owns no resources; the flag just rejects
        // post-dispose Create().
        Interlocked.Exchange(ref _disposed, 1);
    }

}
