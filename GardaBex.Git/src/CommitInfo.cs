namespace GardaBex.Git;

/// <summary>
/// One commit of a log listing: its hash and subject line.
/// </summary>
public sealed record CommitInfo(String Hash, String Subject);
