using System.Runtime.InteropServices;

namespace GardaBex.UI.Notifications;

/// <summary>
/// <see cref="IWindowFocusProbe"/> over Win32: the main window is in front when it is the
/// foreground window. A minimised window or one behind another app's window is not.
/// </summary>
public sealed class WindowFocusProbe : IWindowFocusProbe
{
    private readonly nint _hwnd;

    public WindowFocusProbe(nint hwnd)
    {
        _hwnd = hwnd;
    }

    /// <inheritdoc />
    public bool IsMainWindowForeground => GetForegroundWindow() == _hwnd;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
