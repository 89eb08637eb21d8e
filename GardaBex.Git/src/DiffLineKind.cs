namespace GardaBex.Git;

/// <summary>
/// Classification of a single line inside a diff hunk.
/// </summary>
public enum DiffLineKind
{
    Context,
    Added,
    /// <summary>
    /// Context lines appear on both sides of a hunk.
    /// </summary>
    Deleted
}
