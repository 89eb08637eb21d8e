namespace GardaBex.UI.Board.WorktreeManager;

/// <summary>
/// The slice of UI capability the Worktree Manager panel
/// drives — folder picking and confirm overlays. Like
/// <see cref="FolderPicker.IFolderPicker"/>, an interface so the view-model is
/// testable without a real Win32 window/HWND.
/// </summary>
public interface IWorktreeManagerInteractions
{
    /// <summary>
    /// Opens a folder picker so the user can choose a repo.
    /// Resolves to the picked path, or <c>null</c> if the dialog was cancelled.
    /// </summary>
    Task<string?> PickRepoFolderAsync();

    /// <summary>
    /// Asks whether to break a worktree's live session(s) before removing it.
    /// </summary>
    Task<bool> ConfirmLiveSessionBreakAsync(string sessionName, int sessionCount, string worktreePath);

    /// <summary>
    /// Asks whether to force-remove a worktree with uncommitted changes.
    /// </summary>
    Task<bool> ConfirmForceRemovalAsync(string worktreePath);

    /// <summary>
    /// Deactivates the manager's embedded confirm overlay —
    /// called when the panel closes while a confirmation is in flight, so the
    /// panel cannot reopen into a stale overlay.
    /// </summary>
    void ResetConfirmOverlay();
}
