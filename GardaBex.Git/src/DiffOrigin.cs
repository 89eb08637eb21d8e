namespace GardaBex.Git;

/// <summary>
/// Whether a diff compares two committed revisions or a committed baseline against the working tree.
/// </summary>
public enum DiffOrigin
{
    /// <summary>Comparison between two committed revisions.</summary>
    Committed,

    /// <summary>Comparison between a committed baseline and the current working tree.</summary>
    Uncommitted
}
