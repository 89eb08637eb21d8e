using System.Runtime.InteropServices;

namespace GardaBex.UI.FolderPicker;

/// <summary>
/// The shell's folder picker: the Win32 Common Item Dialog (<c>IFileOpenDialog</c>) in
/// <c>FOS_PICKFOLDERS</c> mode, modal to the owner window and opened in the start folder.
/// </summary>
/// <remarks>
/// The dialog runs on the calling thread, which must be STA (the WinUI UI thread is), and
/// pumps messages while it is open; the returned task is already completed.
/// </remarks>
public sealed class Win32FolderPicker : IFolderPicker
{
    private const uint FOS_PICKFOLDERS = 0x00000020;
    private const uint FOS_FORCEFILESYSTEM = 0x00000040;
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    /// <summary>HRESULT_FROM_WIN32(ERROR_CANCELLED), returned by Show when the user cancels.</summary>
    private const int HRESULT_CANCELLED = unchecked((int)0x800704C7);

    /// <inheritdoc />
    /// <remarks>A null or empty <paramref name="startPath"/> opens the dialog at its default folder.</remarks>
    public Task<string?> PickAsync(string? startPath, nint ownerHwnd)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialogCoClass();
        try
        {
            dialog.GetOptions(out var options);
            dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);

            // A start path the shell can't resolve (empty, deleted) leaves the dialog at its default folder.
            var shellItemId = typeof(IShellItem).GUID;
            if (!string.IsNullOrEmpty(startPath)
                && SHCreateItemFromParsingName(startPath, IntPtr.Zero, ref shellItemId, out var startFolder) == 0)
            {
                dialog.SetFolder(startFolder);
                Marshal.ReleaseComObject(startFolder);
            }

            var hr = dialog.Show(ownerHwnd);
            if (hr == HRESULT_CANCELLED)
            {
                return Task.FromResult<string?>(null);
            }
            Marshal.ThrowExceptionForHR(hr);

            dialog.GetResult(out var result);
            try
            {
                result.GetDisplayName(SIGDN_FILESYSPATH, out var path);
                return Task.FromResult<string?>(path);
            }
            finally
            {
                Marshal.ReleaseComObject(result);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHCreateItemFromParsingName(
        string pszPath,
        IntPtr pbc,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

    /// <summary>CLSID_FileOpenDialog.</summary>
    [ComImport]
    [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialogCoClass
    {
    }

    /// <summary>
    /// IFileOpenDialog, declared through <c>GetResult</c>: the IModalWindow and IFileDialog
    /// slots in vtable order, later slots unused.
    /// </summary>
    [ComImport]
    [Guid("D57C7288-D4AD-4768-BE02-9D969532D960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig]
        int Show(IntPtr hwndOwner);

        void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);

        void SetFileTypeIndex(uint iFileType);

        void GetFileTypeIndex(out uint piFileType);

        void Advise(IntPtr pfde, out uint pdwCookie);

        void Unadvise(uint dwCookie);

        void SetOptions(uint fos);

        void GetOptions(out uint pfos);

        void SetDefaultFolder(IShellItem psi);

        void SetFolder(IShellItem psi);

        void GetFolder(out IShellItem ppsi);

        void GetCurrentSelection(out IShellItem ppsi);

        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);

        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);

        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);

        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);

        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

        void GetResult(out IShellItem ppsi);
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);

        void GetParent(out IShellItem ppsi);

        void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);

        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);

        void Compare(IShellItem psi, uint hint, out int piOrder);
    }
}
