namespace GardaBex.Git;

/// <summary>
/// Where a branch lives: already checked out locally, or only on the remote (origin).
/// </summary>
public enum BranchKind
{
    Local,
    /// <summary>
    /// Remote-only branches exist on origin without a local branch.
    /// </summary>
    Remote
}
