namespace GardaBex.Git;

/// <summary>
/// One tracked file with uncommitted changes; StatusCode is the two-character porcelain <c>XY</c>.
/// </summary>
public sealed record GitDirtyFile(String StatusCode, String Path);
