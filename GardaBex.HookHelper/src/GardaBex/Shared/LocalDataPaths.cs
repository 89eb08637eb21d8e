/*
 * Builds the per-user data folder path by joining the local application data folder with a fixed
 * name, without creating it.
 */
namespace GardaBex.Shared;

internal static class LocalDataPaths
{
    public const string LocalDataFolderName = "Ixberix-Data";

    public static string LocalDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LocalDataFolderName);
}
