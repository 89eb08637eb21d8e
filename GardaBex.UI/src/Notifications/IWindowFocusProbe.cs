namespace GardaBex.UI.Notifications;

/// <summary>
/// Reports whether the main window is the foreground window. A
/// separate seam from <see cref="ITaskbarSurface"/>.
/// </summary>
public interface IWindowFocusProbe
{
    /// <summary>
    /// True iff the main window is the foreground window.
    /// </summary>
    bool IsMainWindowForeground { get; }
}
