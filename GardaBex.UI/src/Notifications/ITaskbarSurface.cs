namespace GardaBex.UI.Notifications;

/// <summary>
/// The taskbar window-flash + overlay-icon capability notifications are staged
/// onto. A seam so the staging logic is unit-testable without a
/// real Win32 window.
/// </summary>
public interface ITaskbarSurface
{
    /// <summary>FlashWindowEx tray-button flash.</summary>
    void Flash();

    /// <summary>ITaskbarList3.SetOverlayIcon with the given icon and description.</summary>
    void SetOverlay(nint hIcon, string description);

    /// <summary>ITaskbarList3.SetOverlayIcon(0, null).</summary>
    void ClearOverlay();
}
