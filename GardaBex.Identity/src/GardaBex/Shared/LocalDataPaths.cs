namespace GardaBex.Shared;

/// <summary>
/// Shared, product-wide paths under the per-user local app data folder.
/// All long-lived local state lives here (logs, identity cache, etc.),
/// so the user has a single folder to inspect or wipe.
/// </summary>
internal static class LocalDataPaths
{
    public const string LocalDataFolderName = "Ixberix-Data";

    /// <summary>
    /// Evaluated on every access, so a changed LocalApplicationData location is picked up; the
    /// folder itself is never created here.
    /// </summary>
    public static string LocalDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        LocalDataFolderName);
}
