namespace GardaBex.Shared;

/// <summary>
/// Location of the per-user local data folder
/// (<c>%LOCALAPPDATA%\Ixberix-Data</c>).
/// </summary>
internal static class LocalDataPaths
{
    /// <summary>Name of the data folder below the local application data folder.</summary>
    public const string LocalDataFolderName = "Ixberix-Data";

    /// <summary>Full path of the local data folder.</summary>
    public static string LocalDataRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            LocalDataFolderName);
}
