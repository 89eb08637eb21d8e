using GardaBex.Core;

namespace GardaBex.UI.Board;

/// <summary>
/// The four placement states the pure decision (<see cref="WorktreeEngine.Decide"/>)
/// can reach: CREATE_NEW, OPEN_EXISTING_SAME_BRANCH,
/// SWITCH_BRANCH_IN_EXISTING, WORK_HERE.
/// </summary>
public enum Placement
{
    /// <summary>Directory is the main checkout but at the wrong branch — create a worktree.</summary>
    CreateNew,

    /// <summary>A worktree at the exact target path already exists — reuse it.</summary>
    OpenExistingSameBranch,

    /// <summary>Directory is a worktree, but of a different branch — one-click Switch.</summary>
    SwitchBranchInExisting,

    /// <summary>Directory is the main checkout already at the target branch — no worktree; Create opens it directly.</summary>
    WorkHere,
}
