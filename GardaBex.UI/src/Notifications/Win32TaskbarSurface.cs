using System.Runtime.InteropServices;

namespace GardaBex.UI.Notifications;

/// <summary>
/// <see cref="ITaskbarSurface"/> for one window: <c>FlashWindowEx</c> for the tray-button flash
/// and the shell's <c>ITaskbarList3</c> for the overlay badge.
/// </summary>
/// <remarks>
/// Create and call it on the UI thread (STA); the COM object belongs to that apartment.
/// Dispose releases the COM object.
/// </remarks>
public sealed class Win32TaskbarSurface : ITaskbarSurface, IDisposable
{
    /// <summary>Flash the taskbar button only.</summary>
    private const uint FLASHW_TRAY = 0x00000002;
    /// <summary>Keep flashing until the window comes to the foreground.</summary>
    private const uint FLASHW_TIMERNOFG = 0x0000000C;

    private readonly nint _hwnd;
    private ITaskbarList3? _taskbarList;

    public Win32TaskbarSurface(nint hwnd)
    {
        _hwnd = hwnd;
        var list = (ITaskbarList3)new TaskbarListCoClass();
        list.HrInit();
        _taskbarList = list;
    }

    /// <inheritdoc />
    public void Flash()
    {
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = _hwnd,
            dwFlags = FLASHW_TRAY | FLASHW_TIMERNOFG,
            uCount = 0,
            dwTimeout = 0,
        };
        FlashWindowEx(ref info);
    }

    /// <inheritdoc />
    public void SetOverlay(nint hIcon, string description)
    {
        _taskbarList?.SetOverlayIcon(_hwnd, hIcon, description);
    }

    /// <inheritdoc />
    public void ClearOverlay()
    {
        _taskbarList?.SetOverlayIcon(_hwnd, IntPtr.Zero, null);
    }

    public void Dispose()
    {
        if (_taskbarList is not null)
        {
            Marshal.ReleaseComObject(_taskbarList);
            _taskbarList = null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    /// <summary>CLSID_TaskbarList.</summary>
    [ComImport]
    [Guid("56FDF344-FD6D-11D0-958A-006097C9A090")]
    private class TaskbarListCoClass
    {
    }

    /// <summary>
    /// ITaskbarList3, declared through <c>SetOverlayIcon</c>: the ITaskbarList and
    /// ITaskbarList2 slots in vtable order, later slots unused.
    /// </summary>
    [ComImport]
    [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEE84")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();

        void AddTab(IntPtr hwnd);

        void DeleteTab(IntPtr hwnd);

        void ActivateTab(IntPtr hwnd);

        void SetActiveAlt(IntPtr hwnd);

        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);

        void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);

        void SetProgressState(IntPtr hwnd, int tbpFlags);

        void RegisterTab(IntPtr hwndTab, IntPtr hwndMDI);

        void UnregisterTab(IntPtr hwndTab);

        void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);

        void SetTabActive(IntPtr hwndTab, IntPtr hwndMDI, uint dwReserved);

        void ThumbBarAddButtons(IntPtr hwnd, uint cButtons, IntPtr pButton);

        void ThumbBarUpdateButtons(IntPtr hwnd, uint cButtons, IntPtr pButton);

        void ThumbBarSetImageList(IntPtr hwnd, IntPtr himl);

        /// <summary>
        /// Returns the HRESULT instead of throwing: the badge is best-effort, and the call fails
        /// while the taskbar button does not exist yet (for example during the first activation).
        /// </summary>
        [PreserveSig]
        int SetOverlayIcon(IntPtr hwnd, IntPtr hIcon, [MarshalAs(UnmanagedType.LPWStr)] string? pszDescription);
    }
}
