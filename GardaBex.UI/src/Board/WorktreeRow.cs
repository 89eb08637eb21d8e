namespace GardaBex.UI.Board;

/// <summary>
/// One worktree rendered on a <c>BoardRow</c>'s worktree strip: which
/// worktree it is (<see cref="Path"/>), its git state (<see cref="CurrentBranch"/>,
/// <see cref="IsDirty"/>, <see cref="ChangedFileCount"/>), and which tile (if
/// any) is currently running a session there.
///
/// <see cref="HostingSessionName"/>/<see cref="HostingSessionCount"/> describe
/// the tiles that have a session in this worktree.
/// </summary>
public sealed record WorktreeRow(
    string Path,
    string CurrentBranch,
    bool IsDirty,
    int ChangedFileCount,
    string? HostingSessionName,
    int HostingSessionCount,
    bool IsMain,
    bool IsPrunable = false)
{
    /// <summary>
    /// True when <see cref="IsDirty"/>/<see cref="HostingSessionName"/> give
    /// line 2 of the worktree tile something to show.
    /// </summary>
    public bool HasBottomRowDetails => IsDirty || HostingSessionName is not null;

    /// <summary>"3 dirty", or empty when the worktree is clean.</summary>
    public string DirtyDisplay => IsDirty ? $"{ChangedFileCount} dirty" : string.Empty;

    /// <summary>
    /// "in use: 'name'" for exactly one hosting tile, or
    /// "in use: 'name' + N more" for more than one — empty (no hosting) when
    /// <see cref="HostingSessionName"/> is null.
    /// </summary>
    public string HostingDisplay => HostingSessionName is null
        ? string.Empty
        : HostingSessionCount <= 1
            ? $"in use: '{HostingSessionName}'"
            : $"in use: '{HostingSessionName}' + {HostingSessionCount - 1} more";
}
