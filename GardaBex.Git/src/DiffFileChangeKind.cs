namespace GardaBex.Git;

/// <summary>
/// Classification of how a single file was changed between two git states.
/// </summary>
public enum DiffFileChangeKind
{
    Modified,
    Added,
    Deleted,
    Renamed,
    /// <summary>
    /// Renamed and Copied entries involve two paths.
    /// </summary>
    Copied
}
