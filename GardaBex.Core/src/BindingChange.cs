/*
 * Abstract record with one derived record per requested change to a session's binding: a branch,
 * an existing worktree, a new worktree, or a working directory.
 */
namespace GardaBex.Core;

public abstract record BindingChange;

/// <summary>
/// Strategy is DirtyStrategy.Plain when the caller leaves it out.
/// </summary>
public sealed record SwitchBranch(
    string Branch,
    DirtyStrategy Strategy = DirtyStrategy.Plain
) : BindingChange;

public sealed record SwitchWorktree(string WorktreePath) : BindingChange;

public sealed record CreateAndSwitchWorktree(
    string NewPath,
    string Branch
) : BindingChange;

public sealed record ChangeWorkingDirectory(string Path) : BindingChange;
