namespace GardaBex.UI.Terminal;

/// <summary>
/// Mints <see cref="ITerminalView"/>s, keeping BoardViewModel unit-testable without
/// a real WinUI/WebView2 control.
/// </summary>
public interface ITerminalViewFactory : IDisposable
{
    /// <summary>
    /// Creates a fresh, unattached view.
    /// </summary>
    ITerminalView Create();
}
