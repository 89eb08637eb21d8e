using GardaBex.Git;

namespace GardaBex.UI.Board;

/// <summary>
/// Per-row projection shown in the SwitchBranchDialog's ListView. Adds the
/// display strings the dialog needs (<c>KindLabel</c>, <c>RelativeTime</c>,
/// <c>CurrentBadge</c>, <c>InUseBadge</c>) on top of
/// <see cref="BranchInfo"/>.
///
/// <para>
/// <paramref name="isCurrent"/> is taken as a constructor parameter; the
/// rows are rebuilt whenever the branch listing is refreshed.
/// </para>
///
/// <para>
/// <paramref name="inUseByWorktreePath"/> marks branches already checked
/// out in some other worktree on the same repo. Non-null = selection
/// disabled on this row. Null = selection permitted (other than for the
/// current branch, which is independently disabled by
/// <see cref="IsSelectable"/>).
/// </para>
/// </summary>
public sealed class BranchRowViewModel
{
    public BranchInfo Branch { get; }

    public bool IsCurrent { get; }

    /// <summary>Worktree path the branch is checked out in, or null.</summary>
    public string? InUseByWorktreePath { get; }

    /// <summary>True when <see cref="InUseByWorktreePath"/> is non-null.</summary>
    public bool IsInUseElsewhere => InUseByWorktreePath is not null;

    /// <summary>
    /// False for the current branch and for branches already checked out in
    /// another worktree.
    /// </summary>
    public bool IsSelectable => !IsCurrent && !IsInUseElsewhere;

    /// <summary>
    /// Every kind other than Remote is shown as "local".
    /// </summary>
    public string KindLabel => Branch.Kind == BranchKind.Remote ? "remote" : "local";

    public string RelativeTime => FormatRelative(Branch.LastCommitAt);

    /// <summary>Empty string if not the current branch — no row noise.</summary>
    public string CurrentBadge => IsCurrent ? "(current)" : string.Empty;

    /// <summary>
    /// "in use · &lt;folder&gt;" or empty. Folder is the worktree path's last
    /// path segment, derived from <see cref="InUseByWorktreePath"/>.
    /// </summary>
    public string InUseBadge
    {
        get
        {
            var path = InUseByWorktreePath;
            if (path is null) return string.Empty;
            return "in use · " + WorktreeFolderName(path);
        }
    }

    /// <summary>Tooltip detail for the in-use badge — shows the full path.</summary>
    public string InUseDetail
    {
        get
        {
            var path = InUseByWorktreePath;
            return path is null
                ? string.Empty
                : $"Already checked out in worktree: {path}";
        }
    }

    /// <summary>
    /// Full opacity for selectable rows, 0.6 for the dimmed states (current
    /// branch or in-use elsewhere).
    /// </summary>
    public double RowOpacity => (IsCurrent || IsInUseElsewhere) ? 0.6 : 1.0;

    public BranchRowViewModel(BranchInfo branch, bool isCurrent, string? inUseByWorktreePath = null)
    {
        Branch = branch;
        IsCurrent = isCurrent;
        InUseByWorktreePath = inUseByWorktreePath;
    }

    /// <summary>
    /// Returns the path's last segment. Tolerates both forward- and
    /// backslash separators.
    /// </summary>
    private static string WorktreeFolderName(string path)
    {
        // Backslashes are the common separator after this; trailing separators are dropped so
        // "C:\repo\wt\" yields "wt".
        var normalized = path.Replace('/', '\\').TrimEnd('\\');
        var lastSep = normalized.LastIndexOf('\\');
        // A path with no separator is returned whole, for example "wt" stays "wt".
        return lastSep < 0 || lastSep >= normalized.Length - 1
            ? normalized
            : normalized[(lastSep + 1)..];
    }

    private static string FormatRelative(DateTimeOffset when)
    {
        // A default timestamp means no commit time is known, so no age label is shown.
        if (when == default) return string.Empty;
        var span = DateTimeOffset.Now - when;
        // Future timestamps give a negative span and also show "now".
        if (span.TotalSeconds < 60) return "now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m";
        if (span.TotalHours   < 24) return $"{(int)span.TotalHours}h";
        if (span.TotalDays    < 30) return $"{(int)span.TotalDays}d";
        // Months are fixed 30-day blocks, so 95 days shows "3mo".
        if (span.TotalDays    < 365) return $"{(int)(span.TotalDays / 30)}mo";
        // Years are fixed 365-day blocks, so 800 days shows "2y".
        return $"{(int)(span.TotalDays / 365)}y";
    }
}
