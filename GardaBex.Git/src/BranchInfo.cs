namespace GardaBex.Git;

/// <summary>
/// One branch as listed for pickers: the short ref name (<c>feat-x</c> or <c>origin/feat-x</c>),
/// where it lives, and the date of its tip commit.
/// </summary>
public sealed record BranchInfo(String Name, BranchKind Kind, DateTimeOffset LastCommitAt);
