namespace GardaBex.App;

/// <summary>
/// Canonical Windows App SDK version constant for diagnostics.
/// </summary>
internal static class WindowsAppSdkVersion
{
    /// <summary>Windows App SDK major.minor version value.</summary>
    internal const uint MajorMinor = 0x20000;
}
