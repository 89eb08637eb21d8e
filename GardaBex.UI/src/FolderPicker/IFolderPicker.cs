namespace GardaBex.UI.FolderPicker;

/// <summary>
/// The "Browse for folder…" affordance (Browse button). Exposed as
/// an interface so <c>BoardViewModel</c> can be unit-tested without a real Win32
/// window/HWND.
/// </summary>
public interface IFolderPicker
{
    /// <summary>
    /// Opens the picker seeded at <paramref name="startPath"/>.
    /// Resolves to the chosen directory, or <c>null</c> if the user cancelled.
    /// </summary>
    Task<string?> PickAsync(string startPath, nint ownerHwnd);
}
