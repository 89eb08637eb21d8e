namespace GardaBex.UI.Notifications;

/// <summary>
/// Reports whether the main window is the foreground window (spec §3.13). A
/// separate seam from <see cref="ITaskbarSurface"/>.
/// </summary>
public interface IWindowFocusProbe
{
    /// <summary>
    /// True iff the main window is the foreground window (spec §3.13).
    /// </summary>
    bool IsMainWindowForeground { get; }
}
