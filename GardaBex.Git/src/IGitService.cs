using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GardaBex.Git;

/// <summary>
/// Members with bodies are default interface implementations; an implementer that does not override
/// them gets the inert results shown, which callers cannot tell apart from a real empty answer.
/// </summary>
public interface IGitService
{
    /// <summary>Returns true if the given working directory is inside a git repository.</summary>
    Task<Boolean> IsGitRepoAsync(String workingDirectory, CancellationToken ct = default);

    /// <summary>Returns the current branch name, or the short SHA if the HEAD is detached, or null if not in a repo.</summary>
    Task<String?> GetCurrentBranchAsync(String workingDirectory, CancellationToken ct = default);

    /// <summary>
    /// Given any path inside a git repository (main worktree or linked worktree), returns the
    /// absolute path to the main (super-project) worktree via <c>git worktree list</c>.
    /// </summary>
    Task<String> GetMainRepoPathAsync(String workingDirectory, CancellationToken ct = default);

    /// <summary>
    /// Lists all worktrees of the repository rooted at <paramref name="mainRepoPath"/> by parsing
    /// <c>git worktree list --porcelain</c>. The first entry is always the main worktree.
    /// </summary>
    Task<IReadOnlyList<WorktreeInfo>> ListWorktreesAsync(String mainRepoPath, CancellationToken ct = default);

    /// <summary>
    /// Runs <c>git checkout &lt;branch&gt;</c> in the given working directory.
    /// </summary>
    Task<GitResult> CheckoutBranchAsync(String workingDirectory, String branch, CancellationToken ct = default);

    /// <summary>
    /// Returns the set of tracked changed files (staged and unstaged) that block a branch
    /// switch — i.e. what <c>git stash push</c> will stash.
    /// </summary>
    Task<IReadOnlyList<GitDirtyFile>> GetTrackedDirtyFilesAsync(String worktreePath, CancellationToken ct = default);

    /// <summary>
    /// Stashes tracked changes and checks out <paramref name="branch"/>. Returns a failed
    /// <see cref="GitResult"/> if the stash itself fails.
    /// </summary>
    Task<GitResult> StashAndCheckoutBranchAsync(String workingDirectory, String branch, CancellationToken ct = default);

    /// <summary>
    /// Runs <c>git checkout -m &lt;branch&gt;</c>, carrying the tracked working-tree changes onto
    /// the target branch. The changes stay as uncommitted edits; they are NOT committed.
    /// </summary>
    Task<GitResult> CheckoutBranchMergeAsync(String workingDirectory, String branch, CancellationToken ct = default);

    /// <summary>
    /// Returns the absolute path to the real git administrative directory for the working directory.
    /// For the main worktree:   {cwd}/.git (directory).
    /// For a linked worktree:   the path stored in the .git file, e.g. /repo/.git/worktrees/foo.
    /// </summary>
    Task<String> GetGitDirAsync(String workingDirectory, CancellationToken ct = default);

    /// <summary>
    /// Runs <c>git worktree add</c>. If <paramref name="createBranch"/> is true, the branch is
    /// created via <c>git worktree add -b &lt;branch&gt; &lt;newWorktreePath&gt;</c>.
    /// Otherwise the branch must already exist.
    /// </summary>
    Task<GitResult> AddWorktreeAsync(
        String mainRepoPath,
        String newWorktreePath,
        String branch,
        Boolean createBranch,
        String? startPoint = null,
        CancellationToken ct = default);

    /// <summary>
    /// Runs <c>git worktree remove &lt;path&gt;</c> (or <c>--force</c>).
    /// </summary>
    Task<GitResult> RemoveWorktreeAsync(String mainRepoPath, String worktreePath, Boolean force = false, CancellationToken ct = default);

    /// <summary>
    /// Returns every local branch plus remote-only branches (branches that exist only on
    /// <c>origin</c>), with <c>HEAD</c> excluded, sorted by name.
    /// </summary>
    Task<IReadOnlyList<BranchInfo>> ListBranchesAsync(String workingDirectory, CancellationToken ct = default);

    /// <summary>
    /// Runs <c>git fetch</c> for the repository containing <paramref name="workingDirectory"/>.
    /// </summary>
    Task<GitResult> FetchAsync(String workingDirectory, CancellationToken ct = default);

    /// <summary>
    /// Runs <c>git pull</c> for the repository containing <paramref name="workingDirectory"/>.
    /// </summary>
    Task<GitResult> PullAsync(String workingDirectory, CancellationToken ct = default);

    /// <summary>
    /// Returns whether the current branch has an upstream tracking branch configured.
    /// </summary>
    Task<Boolean> HasUpstreamAsync(String workingDirectory, CancellationToken ct = default);

    /// <summary>
    /// Returns the dirty flag and the dirty-file count of a worktree by running <c>git status --porcelain --branch</c>.
    /// </summary>
    Task<(Boolean HasUncommittedChanges, Int32 DirtyFileCount)> GetWorktreeStatusAsync(String worktreePath, CancellationToken ct = default);

    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="path"/> is a linked worktree — a secondary
    /// worktree created by <c>git worktree add</c>. A linked worktree stores its HEAD in the main
    /// repo's <c>.git/worktrees/&lt;name&gt;/</c> directory.
    /// Returns <see langword="false"/> for the main worktree or a plain directory.
    /// Default implementation parses the result of <see cref="ListWorktreesAsync"/>.
    /// </summary>
    async Task<Boolean> IsLinkedWorktreeAsync(String path, CancellationToken ct = default)
    {
        // Null or empty paths return false without running any git command.
        if (String.IsNullOrEmpty(path))
        {
            return false;
        }
        String mainRepoPath = await GetMainRepoPathAsync(path, ct).ConfigureAwait(false);
        IReadOnlyList<WorktreeInfo> worktrees = await ListWorktreesAsync(mainRepoPath, ct).ConfigureAwait(false);
        // Comparing full, case-insensitive paths with trailing separators trimmed lets
        // "C:\repo\wt\" match "c:/repo/wt" on Windows; on case-sensitive file systems two paths
        // differing only by case would also match.
        return worktrees.Any(w => !w.IsMain && WorktreePathsEqual(w.Path, path));
    }

    /// <summary>Compares two paths by their fully-qualified, case-insensitive form.</summary>
    private static Boolean WorktreePathsEqual(String a, String b)
    {
        try
        {
            // If either path is malformed, GetFullPath throws and the fallback compares the raw
            // strings, case-insensitively.
            String fa = Path.GetFullPath(a).TrimEnd('\\', '/');
            String fb = Path.GetFullPath(b).TrimEnd('\\', '/');
            return String.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Prunes stale worktree entries. The default implementation does nothing and reports failure.
    /// </summary>
    Task<GitResult> PruneWorktreesAsync(String mainRepoPath, CancellationToken ct = default)
    {
        // Exit code -1 with empty output is the default failure result, so callers checking the
        // exit code treat an unimplemented prune as failed.
        return Task.FromResult(new GitResult(-1, String.Empty, String.Empty));
    }

    /// <summary>
    /// Resolves the default base branch of the repository. The default implementation returns null.
    /// </summary>
    Task<String?> ResolveDefaultBaseBranchAsync(String workingDirectory, CancellationToken ct = default)
    {
        return Task.FromResult<String?>(null);
    }

    /// <summary>
    /// Returns the merge base between HEAD and <paramref name="baseRef"/>. The default implementation returns null.
    /// </summary>
    Task<String?> GetMergeBaseAsync(String worktreePath, String baseRef, CancellationToken ct = default)
    {
        return Task.FromResult<String?>(null);
    }

    /// <summary>
    /// Returns the diff between two committed revisions. The default implementation returns an empty diff.
    /// </summary>
    Task<DiffModel> GetCommittedDiffAsync(
        String worktreePath,
        String leftRef,
        String rightRef = "HEAD",
        Int32 contextLines = 3,
        String? path = null,
        CancellationToken ct = default)
    {
        // An empty diff here does not mean the revisions are identical; the default implementation
        // never reads them.
        return Task.FromResult(DiffModel.Empty);
    }

    /// <summary>
    /// Returns the diff between <paramref name="sinceRef"/> and the working tree. The default implementation returns an empty diff.
    /// </summary>
    Task<DiffModel> GetWorkingTreeDiffAsync(
        String worktreePath,
        String sinceRef = "HEAD",
        Int32 contextLines = 3,
        String? path = null,
        CancellationToken ct = default)
    {
        return Task.FromResult(DiffModel.Empty);
    }

    /// <summary>
    /// Lists the files of the workspace. The default implementation returns null.
    /// </summary>
    Task<IReadOnlyList<String>?> ListWorkspaceFilesAsync(String worktreePath, CancellationToken ct = default)
    {
        // Null, unlike an empty list, signals that listing is unsupported.
        return Task.FromResult<IReadOnlyList<String>?>(null);
    }

    /// <summary>
    /// Lists the commits since <paramref name="baseRef"/>. The default implementation returns an empty list.
    /// </summary>
    Task<IReadOnlyList<CommitInfo>> ListCommitsAsync(String worktreePath, String baseRef, CancellationToken ct = default)
    {
        return Task.FromResult<IReadOnlyList<CommitInfo>>(Array.Empty<CommitInfo>());
    }
}
