/*
 * Holds one worktree's path, branch, main flag and a prunable flag that defaults to false.
 */
namespace GardaBex.Git;

public sealed record WorktreeInfo(
    String Path,
    String Branch,
    Boolean IsMain,
    Boolean IsPrunable = false);
