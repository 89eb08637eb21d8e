namespace GardaBex.UI.Board;

/// <summary>
/// Result carrier for the new-session dialog.
/// </summary>
public sealed record NewSessionResult(
    string Name,
    string WorkingDirectory,
    string WorktreePath,
    Placement Placement,
    string Branch,
    bool SkipPermissions,
    string StartPoint,
    string MainRepoPath,
    string? Model = null,
    string? Effort = null);
