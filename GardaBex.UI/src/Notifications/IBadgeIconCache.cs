namespace GardaBex.UI.Notifications;

/// <summary>
/// Maps a count to a small badge-number icon for the taskbar overlay.
/// One of the window-touching seams; the other is
/// <see cref="ITaskbarSurface"/>.
/// </summary>
public interface IBadgeIconCache
{
    /// <summary>
    /// Returns a badge icon handle for <paramref name="count"/>.
    /// </summary>
    nint GetIconForCount(int count);
}
