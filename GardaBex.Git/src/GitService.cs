using System.Diagnostics;
using Serilog;

namespace GardaBex.Git;

/// <summary>
/// Thin wrapper over the git CLI; every query turns a non-zero exit into an empty, null or false
/// result rather than throwing, except AddWorktreeAsync's argument check.
/// </summary>
public sealed class GitService : IGitService
{
    private readonly IGitProcessRunner _runner;
    private readonly ILogger _logger;

    // Default unified-diff context window — 3 lines above and below each
    // hunk, matching git's own default. The parameter is overridable on the
    // diff queries so a future "expand context" UI control can re-request
    // with more context without a service-layer change.
    private const int DefaultDiffContextLines = 3;

    public GitService(IGitProcessRunner runner, ILogger logger)
    {
        _runner = runner;
        _logger = logger;
    }

    public async Task<bool> IsGitRepoAsync(string workingDirectory, CancellationToken ct = default)
    {
        var result = await _runner.RunAsync(
            workingDirectory,
            new[] { "rev-parse", "--is-inside-work-tree" },
            environmentVariables: null,
            ct).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            _logger.Debug("IsGitRepoAsync: non-zero exit at {Dir}: {StdErr}",
                workingDirectory, result.StdErr);
            return false;
        }

        // Ordinal compare against the trimmed stdout, so a trailing newline from git does not turn
        // a real work tree into false.
        return string.Equals(result.StdOut.Trim(), "true", StringComparison.Ordinal);
    }

    public async Task<string?> GetCurrentBranchAsync(string workingDirectory, CancellationToken ct = default)
    {
        var result = await _runner.RunAsync(
            workingDirectory,
            new[] { "branch", "--show-current" },
            environmentVariables: null,
            ct).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            // Detached HEAD or git error — both surface as null. Caller decides
            // what to display.
            return null;
        }

        var branch = result.StdOut.Trim();
        // An empty line (detached HEAD with exit 0) is mapped to null, same as the failure path.
        return string.IsNullOrEmpty(branch) ? null : branch;
    }

    public async Task<string> GetMainRepoPathAsync(string workingDirectory, CancellationToken ct = default)
    {
        var result = await _runner.RunAsync(
            workingDirectory,
            new[] { "rev-parse", "--path-format=absolute", "--git-common-dir" },
            environmentVariables: null,
            ct).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            // On failure the input path is returned unchanged, so callers always get a usable path
            // even outside a repo.
            return workingDirectory;
        }

        var commonDir = result.StdOut.Trim();

        // `git-common-dir` returns the shared `.git` directory path for the main work
        // tree; strip the trailing `.git` to recover the repo root. If we're already at
        // the main work tree (no `.git` suffix), fall back to the input.
        if (commonDir.EndsWith("\\.git", StringComparison.OrdinalIgnoreCase) ||
            commonDir.EndsWith("/.git", StringComparison.OrdinalIgnoreCase))
        {
            // For example "C:\src\app\.git" becomes "C:\src\app"; a root-level ".git" with no
            // parent falls back to the input.
            return Path.GetDirectoryName(commonDir) ?? workingDirectory;
        }

        return workingDirectory;
    }

    public async Task<IReadOnlyList<WorktreeInfo>> ListWorktreesAsync(
        string mainRepoPath,
        CancellationToken ct = default)
    {
        var result = await _runner.RunAsync(
            mainRepoPath,
            new[] { "worktree", "list", "--porcelain" },
            environmentVariables: null,
            ct).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            // A failed listing is indistinguishable from a repo with no worktrees.
            return Array.Empty<WorktreeInfo>();
        }

        return ParseWorktreePorcelain(result.StdOut);
    }

    private static IReadOnlyList<WorktreeInfo> ParseWorktreePorcelain(string output)
    {
        var entries = new List<WorktreeInfo>();
        // Git lists the main work tree first, so only the first emitted entry is flagged as main.
        var isFirstEntry = true;

        // Porcelain entries are separated by a blank line. Within an entry, fields are
        // `worktree <path>`, `HEAD <sha>`, optionally `branch <refname>`, plus boolean
        // flags (`prunable`, `bare`, `detached`).
        string? currentPath = null;
        string? currentBranchRef = null;
        var currentPrunable = false;

        foreach (var rawLine in output.Split('\n'))
        {
            // Strips CR so the prefix and equality checks below still match CRLF output.
            var line = rawLine.TrimEnd('\r');

            if (string.IsNullOrEmpty(line))
            {
                // Consecutive blank lines are harmless because nothing is emitted until a
                // "worktree" line sets a path again.
                if (currentPath != null)
                {
                    entries.Add(new WorktreeInfo(
                        currentPath,
                        currentBranchRef ?? string.Empty,
                        isFirstEntry,
                        currentPrunable));
                    // All per-entry state must be reset here, otherwise a branch or prunable flag
                    // would leak into the next entry.
                    isFirstEntry = false;
                    currentPath = null;
                    currentBranchRef = null;
                    currentPrunable = false;
                }
                continue;
            }

            if (line.StartsWith("worktree ", StringComparison.Ordinal))
            {
                currentPath = line.Substring("worktree ".Length);
            }
            else if (line.StartsWith("branch ", StringComparison.Ordinal))
            {
                var refname = line.Substring("branch ".Length);
                // Normalize `refs/heads/main` → `main`.
                currentBranchRef = refname.StartsWith("refs/heads/", StringComparison.Ordinal)
                    ? refname.Substring("refs/heads/".Length)
                    : refname;
            }
            else if (line == "detached")
            {
                // Detached entries end up with an empty branch string rather than null in
                // WorktreeInfo.
                currentBranchRef = null;
            }
            else if (line == "prunable" || line.StartsWith("prunable ", StringComparison.Ordinal))
            {
                // Git emits a bare `prunable` line for missing dirs and `prunable <gitdir file>` for
                // incomplete admin directories. Either form means the directory should be considered
                // gone and the entry filtered out by the manager.
                currentPrunable = true;
            }
        }

        // Trailing entry without a terminating blank line.
        if (currentPath != null)
        {
            // Without this, the last worktree would be dropped when the output does not end in a
            // blank line.
            entries.Add(new WorktreeInfo(
                currentPath,
                currentBranchRef ?? string.Empty,
                isFirstEntry,
                currentPrunable));
        }

        return entries;
    }

    public Task<GitResult> CheckoutBranchAsync(
        string workingDirectory,
        string branch,
        CancellationToken ct = default)
        => CheckoutCoreAsync(workingDirectory, branch, merge: false, ct);

    public Task<GitResult> CheckoutBranchMergeAsync(
        string workingDirectory,
        string branch,
        CancellationToken ct = default)
        => CheckoutCoreAsync(workingDirectory, branch, merge: true, ct);

    private async Task<GitResult> CheckoutCoreAsync(
        string workingDirectory,
        string branch,
        bool merge,
        CancellationToken ct)
    {
        // Local-first dispatch. Three states the picker can hand us:
        //
        //   (a) refs/heads/<branch> exists           → `git checkout <branch>` or
        //                                              `git checkout -m <branch>`
        //   (b) only refs/remotes/<branch> exists    → `git checkout -b <local> --track <remote>`
        //       (the entry arrived as `origin/feat-x`; the local-equivalent short
        //        name is `feat-x`)
        //   (c) neither ref exists                   → fall through to plain checkout
        //       and let git emit its own error (e.g. detached HEAD, dirty tree
        //       that doesn't need a remote anchor)
        //
        // The check uses `show-ref --verify --quiet` for unambiguous membership.
        // It costs one process spawn but the alternative is parsing both
        // `git branch` and `git branch -r` outputs and synthesising the local
        // short-name in the view-model.
        if (await RefExistsAsync(workingDirectory, $"refs/heads/{branch}", ct).ConfigureAwait(false))
        {
            // Local ref wins even when a remote of the same short name also exists.
            var localArgs = BuildCheckoutArgs(merge, new[] { branch });
            return await _runner.RunAsync(workingDirectory, localArgs, environmentVariables: null, ct).ConfigureAwait(false);
        }

        if (await RefExistsAsync(workingDirectory, $"refs/remotes/{branch}", ct).ConfigureAwait(false))
        {
            // Branch arrived as `<remote>/<short-name>`. Strip the remote prefix
            // (`origin`, `upstream`, etc.) to recover the local short-name.
            var firstSlash = branch.IndexOf('/');
            // Only the first segment is treated as the remote name: "origin/feat/x" becomes
            // "feat/x".
            var localShortName = firstSlash >= 0
                ? branch.Substring(firstSlash + 1)
                : branch;

            // An input ending in a slash, such as "origin/", gives an empty short name and falls
            // through to the plain checkout.
            if (!string.IsNullOrEmpty(localShortName))
            {
                // If a local branch with that name already exists we can't
                // create it again, so check that existing local branch out
                // instead of clobbering it.
                if (await RefExistsAsync(workingDirectory, $"refs/heads/{localShortName}", ct).ConfigureAwait(false))
                {
                    // The existing local branch is checked out as is; it is not reset to the
                    // remote tip.
                    var collideArgs = BuildCheckoutArgs(merge, new[] { localShortName });
                    return await _runner.RunAsync(workingDirectory, collideArgs, environmentVariables: null, ct).ConfigureAwait(false);
                }

                var trackArgs = BuildCheckoutArgs(
                    merge,
                    new[] { "-b", localShortName, "--track", branch });
                // With merge true this yields "checkout -m -b <local> --track <remote>".
                return await _runner.RunAsync(workingDirectory, trackArgs, environmentVariables: null, ct).ConfigureAwait(false);
            }
        }

        var fallbackArgs = BuildCheckoutArgs(merge, new[] { branch });
        // Git's own error for a missing ref or a bad state is returned to the caller as is.
        return await _runner.RunAsync(workingDirectory, fallbackArgs, environmentVariables: null, ct).ConfigureAwait(false);
    }

    private static string[] BuildCheckoutArgs(bool merge, string[] rest)
        => merge ? ["checkout", "-m", .. rest] : ["checkout", .. rest];

    public async Task<GitResult> StashAndCheckoutBranchAsync(
        string workingDirectory,
        string branch,
        CancellationToken ct = default)
    {
        // Labelled stash so the user can spot Ixberix-created stashes in
        // `git stash list`. The label is informational only — not used for
        // round-tripping (the user's pattern is "I'll pop later if I want
        // these back").
        var stashResult = await _runner.RunAsync(
            workingDirectory,
            new[] { "stash", "push", "-m", $"ixberix: switch to {branch}" },
            environmentVariables: null,
            ct).ConfigureAwait(false);

        // Checkout is skipped when the stash fails, so uncommitted work is never carried into a
        // checkout that was meant to start clean.
        if (stashResult.ExitCode != 0)
        {
            _logger.Debug("StashAndCheckoutBranchAsync: stash push failed at {Dir} (branch {Branch}): {StdErr}",
                workingDirectory, branch, stashResult.StdErr);
            return stashResult;
        }

        // A clean tree still gets here, since "stash push" with nothing to stash exits 0.
        return await CheckoutBranchAsync(workingDirectory, branch, ct).ConfigureAwait(false);
    }

    private async Task<bool> RefExistsAsync(string workingDirectory, string fullRefName, CancellationToken ct)
    {
        var result = await _runner.RunAsync(
            workingDirectory,
            new[] { "show-ref", "--verify", "--quiet", fullRefName },
            environmentVariables: null,
            ct).ConfigureAwait(false);
        // Any non-zero exit, including git errors, is read as "ref does not exist".
        return result.ExitCode == 0;
    }

    public async Task<GitResult> AddWorktreeAsync(
        string mainRepoPath,
        string newWorktreePath,
        string branch,
        bool createBranch,
        string? startPoint = null,
        CancellationToken ct = default)
    {
        // Rejected up front because git would otherwise treat the start point as a second
        // positional and create nothing sensible for an existing branch.
        if (!createBranch && startPoint is not null)
        {
            throw new ArgumentException(
                "startPoint must be null when createBranch is false (existing branches do not need a start point).",
                nameof(startPoint));
        }

        // `git worktree add [-b <branch>] <path> [<start-point>]`:
        //   createBranch=true,  startPoint=null       → fork from current HEAD
        //   createBranch=true,  startPoint="origin/X" → fork from the given ref, no checkout of existing X
        //   createBranch=false, startPoint=null       → check out the existing branch at <path>
        string[] args = (createBranch, startPoint) switch
        {
            (true, null) => new[] { "worktree", "add", "-b", branch, newWorktreePath },
            (true, _) => new[] { "worktree", "add", "-b", branch, newWorktreePath, startPoint! },
            (false, null) => new[] { "worktree", "add", newWorktreePath, branch },
            (false, _) => throw new InvalidOperationException("unreachable"),
        };
        // Runs from the main repo so a relative newWorktreePath resolves against it.
        return await _runner.RunAsync(mainRepoPath, args, environmentVariables: null, ct).ConfigureAwait(false);
    }

    public async Task<GitResult> RemoveWorktreeAsync(
        string mainRepoPath,
        string worktreePath,
        bool force = false,
        CancellationToken ct = default)
    {
        var args = force
            ? new[] { "worktree", "remove", "--force", worktreePath }
            : new[] { "worktree", "remove", worktreePath };

        // Diagnostic-grade logging around the git invocation. Captures the high-risk
        // window where git can produce an exit-0 result without actually deleting the
        // directory (e.g. the ghost-row scenario).
        _logger.Information(
            "RemoveWorktreeAsync: invoking git worktree remove (force={Force}) main={Main} worktree={Worktree}",
            force, mainRepoPath, worktreePath);

        // Runs from the main repo, not the worktree, because the worktree directory is what gets
        // deleted.
        var result = await _runner.RunAsync(mainRepoPath, args, environmentVariables: null, ct).ConfigureAwait(false);

        _logger.Information(
            "RemoveWorktreeAsync: git returned exit={Exit} (force={Force}) worktree={Worktree} directoryStillExists={DirExists} stderr={StdErr}",
            result.ExitCode, force, worktreePath, Directory.Exists(worktreePath), result.StdErr.Trim());

        return result;
    }

    public async Task<GitResult> PruneWorktreesAsync(string mainRepoPath, CancellationToken ct = default)
    {
        _logger.Information(
            "PruneWorktreesAsync: invoking git worktree prune main={Main}",
            mainRepoPath);

        var result = await _runner.RunAsync(
            mainRepoPath,
            new[] { "worktree", "prune" },
            environmentVariables: null,
            ct).ConfigureAwait(false);

        _logger.Information(
            "PruneWorktreesAsync: git returned exit={Exit} main={Main} stdout={StdOut} stderr={StdErr}",
            result.ExitCode, mainRepoPath, result.StdOut.Trim(), result.StdErr.Trim());

        return result;
    }

    public async Task<IReadOnlyList<BranchInfo>> ListBranchesAsync(
        string workingDirectory, CancellationToken ct = default)
    {
        // for-each-ref over `refs/heads` AND `refs/remotes` with an explicit
        // record separator. The format string is tab-separated across three
        // columns per line:
        //     <short-name>\t<full-ref>\t<last-commit-iso>
        // e.g.
        //     feat-picker	refs/heads/feat-picker	2026-05-02T20:00:00+10:00
        //     origin/feat-picker	refs/remotes/origin/feat-picker	2026-04-15T11:00:00+10:00
        //
        // We use for-each-ref rather than `git branch --format=…` +
        // `git branch -r --format=…` because:
        //
        //   1. for-each-ref natively namespaces by full ref name, so we can
        //      distinguish local from remote without the `%(refname:short)`
        //      → ambiguous-`origin/HEAD` parsing trap.
        //   2. `committerdate:iso-strict` produces a fixed ISO-8601 form
        //      (`2026-04-15T11:00:00+10:00`) that `DateTimeOffset.TryParse`
        //      handles unambiguously with `InvariantCulture`.
        //
        // `--sort=-committerdate` puts hot branches first (cheap, server-side).
        // The single-process output is small for any realistic repo size and
        // avoids per-branch process spawn overhead.
        var args = new[]
        {
            "for-each-ref",
            "--sort=-committerdate",
            "--format=%(refname:short)%09%(refname)%09%(committerdate:iso-strict)",
            "refs/heads",
            "refs/remotes",
        };

        var result = await _runner.RunAsync(workingDirectory, args, environmentVariables: null, ct).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            _logger.Debug("ListBranchesAsync: non-zero exit at {Dir}: {StdErr}",
                workingDirectory, result.StdErr);
            // A failed listing returns an empty list, same as a repo with no branches.
            return Array.Empty<BranchInfo>();
        }

        // Two-pass approach so we can apply the "remote companion is hidden"
        // rule without an O(n^2) scan in the inner loop. Pass 1 collects
        // local branches into a set keyed by short-name; pass 2 emits
        // local rows AND remote rows whose local-equivalent name isn't in
        // the set.
        var locals = new List<BranchInfo>();
        var remotes = new List<BranchInfo>();
        var localShortNames = new HashSet<string>(StringComparer.Ordinal);

        // RemoveEmptyEntries drops the trailing empty piece after the final newline.
        foreach (var rawLine in result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0) continue;

            var cols = line.Split('\t');
            // Lines with fewer than three tab-separated columns are skipped instead of failing the
            // whole listing.
            if (cols.Length < 3) continue;

            var shortName = cols[0];
            var fullRef = cols[1];
            var dateRaw = cols[2];

            // Skip `<remote>/HEAD` pointers — they appear as `origin/HEAD`
            // under refs/remotes and would render as an unselectable
            // sentinel row.
            if (fullRef.EndsWith("/HEAD", StringComparison.Ordinal)) continue;

            // `committerdate:iso-strict` emits `2026-04-15T11:00:00+10:00`.
            // We parse with InvariantCulture so the wire format is locale-
            // independent; failures fall through to MinValue (row sorts to
            // bottom but is still displayed).
            var lastCommitAt = DateTimeOffset.TryParse(
                dateRaw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed)
                ? parsed
                : default;

            if (fullRef.StartsWith("refs/heads/", StringComparison.Ordinal))
            {
                // Locals must be gathered in full before remotes are filtered, since for-each-ref
                // interleaves them by date.
                localShortNames.Add(shortName);
                locals.Add(new BranchInfo(shortName, BranchKind.Local, lastCommitAt));
            }
            else if (fullRef.StartsWith("refs/remotes/", StringComparison.Ordinal))
            {
                // Collect the remote candidate here and filter it against
                // the complete set of local short-names in pass 2 below.
                remotes.Add(new BranchInfo(shortName, BranchKind.Remote, lastCommitAt));
            }
        }

        // Pass 2: emit remotes only when their local-equivalent short-name
        // is NOT in the locals set. Strip the remote prefix to derive the
        // local-equivalent: `origin/feat-x` → `feat-x`.
        var visibleRemotes = new List<BranchInfo>(remotes.Count);
        foreach (var remote in remotes)
        {
            var firstSlash = remote.Name.IndexOf('/');
            // Same first-slash rule as checkout: "origin/feat/x" hides behind a local "feat/x".
            var localShort = firstSlash >= 0 ? remote.Name.Substring(firstSlash + 1) : remote.Name;
            // A remote is hidden if any local shares its short name, regardless of which remote it
            // came from.
            if (!localShortNames.Contains(localShort))
            {
                visibleRemotes.Add(remote);
            }
        }

        // Merge locals and visible remotes, then re-sort the concatenation
        // by `LastCommitAt desc` to get a single global ordering across
        // both kinds.
        var combined = new List<BranchInfo>(locals.Count + visibleRemotes.Count);
        combined.AddRange(locals);
        combined.AddRange(visibleRemotes);
        // List.Sort is not stable, so branches with equal commit times may come out in any order.
        combined.Sort((a, b) => b.LastCommitAt.CompareTo(a.LastCommitAt));

        return combined;
    }

    public async Task<GitResult> FetchAsync(string workingDirectory, CancellationToken ct = default)
    {
        // `--all` walks every configured remote (no prompt). `--prune`
        // drops remote-tracking refs that have been deleted upstream —
        // without it, the picker would accumulate `origin/feat-x` rows
        // for branches the user closed weeks ago.
        //
        // Set `GIT_TERMINAL_PROMPT=0` so a network failure (captive
        // portal, anonymous SSH, offline) returns a non-zero exit code
        // immediately rather than wedging us behind a credential prompt
        // that has no display.
        var environment = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["GIT_TERMINAL_PROMPT"] = "0",
        };

        // Unlike most queries here, exceptions are caught and turned into a -1 result so the
        // caller never sees a throw.
        try
        {
            return await _runner.RunAsync(
                workingDirectory,
                new[] { "fetch", "--all", "--prune" },
                environmentVariables: environment,
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a -1 result, not rethrown, so callers must check
            // ExitCode to notice it.
            return new GitResult(-1, string.Empty, "fetch cancelled");
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "FetchAsync: unexpected exception at {Dir}", workingDirectory);
            return new GitResult(-1, string.Empty, ex.Message);
        }
    }

    public async Task<GitResult> PullAsync(string workingDirectory, CancellationToken ct = default)
    {
        // Same env-var contract as FetchAsync — surface auth failures as a
        // non-zero exit rather than a wedged process.
        var environment = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["GIT_TERMINAL_PROMPT"] = "0",
        };

        // `--ff-only`: a fast forward either succeeds or fails — we never
        // silently rewind a worktree into a merge commit. The caller surfaces
        // a clean error for the rare diverged-history case
        // ("non-fast-forward" stderr).
        try
        {
            // Runs in the given worktree, so it pulls only that worktree's current branch.
            return await _runner.RunAsync(
                workingDirectory,
                new[] { "pull", "--ff-only" },
                environmentVariables: environment,
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new GitResult(-1, string.Empty, "pull cancelled");
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "PullAsync: unexpected exception at {Dir}", workingDirectory);
            return new GitResult(-1, string.Empty, ex.Message);
        }
    }

    public async Task<(bool HasUncommittedChanges, int DirtyFileCount)> GetWorktreeStatusAsync(
        string worktreePath,
        CancellationToken ct = default)
    {
        try
        {
            // `git status --porcelain` is the locale-independent enumerator for
            // uncommitted state. Output format is one line per dirty path:
            //   ` M file.cs`   — worktree-modified (not staged)
            //   `M  file.cs`   — staged modification
            //   `?? new.cs`    — untracked
            //   `UU file.cs`   — unmerged conflict
            // We don't need to distinguish the categories here — one row per
            // file is enough to drive the warning text. A non-zero exit
            // (e.g. 128, not a git repo) is reported as a clean tree.
            var result = await _runner.RunAsync(
                worktreePath,
                new[] { "status", "--porcelain" },
                environmentVariables: null,
                ct).ConfigureAwait(false);

            if (result.ExitCode != 0)
            {
                _logger.Debug("GetWorktreeStatusAsync: non-zero exit at {Worktree}: {StdErr}",
                    worktreePath, result.StdErr);
                // A failing status reports clean, so callers cannot tell "not a repo" from
                // "nothing changed".
                return (false, 0);
            }

            // Count one entry per non-empty line. Trailing empty split entry
            // (from the final `\n`) is dropped — every line that exists names
            // a dirty path. CRLF on a Windows host's `\r` is stripped at the
            // end of each line via TrimEnd('\r').
            var count = 0;
            foreach (var rawLine in result.StdOut.Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                if (string.IsNullOrEmpty(line)) continue;
                count++;
            }

            // For example, two modified files and one untracked file give (true, 3).
            return (count > 0, count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation also reports a clean tree rather than rethrowing.
            return (false, 0);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "GetWorktreeStatusAsync: unexpected exception at {Worktree}", worktreePath);
            return (false, 0);
        }
    }

    public async Task<bool> HasUpstreamAsync(string workingDirectory, CancellationToken ct = default)
    {
        try
        {
            // `rev-parse --abbrev-ref @{u}` is the canonical "does this branch
            // track something?" check. Exit 0 = upstream resolves;
            // exit 128 ("there is no tracking information for the current
            // branch" or "no upstream configured") = no tracking ref. We
            // don't care which sub-state — both are equivalent for our
            // Pull-on-refresh decision.
            var result = await _runner.RunAsync(
                workingDirectory,
                new[] { "rev-parse", "--abbrev-ref", "@{u}" },
                environmentVariables: null,
                ct).ConfigureAwait(false);

            // Exit code alone decides; the resolved upstream name in stdout is not used.
            return result.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "HasUpstreamAsync: unexpected exception at {Dir}", workingDirectory);
            return false;
        }
    }

    public async Task<IReadOnlyList<GitDirtyFile>> GetTrackedDirtyFilesAsync(
        string worktreePath,
        CancellationToken ct = default)
    {
        try
        {
            // `-uno` excludes untracked files entirely. The Windows cmd-cd bug
            // leaves an untracked `2` file at the repo root; if we counted
            // untracked the banner would mis-report a dirty worktree for every
            // fresh terminal. The discard flow uses `git reset --hard` (which
            // preserves untracked files) — so untracked rows must NOT appear in
            // the popup's list either, or the user is told they'd be reverted
            // when they wouldn't.
            //
            // Porcelain entry format reminder:
            //   XY<space>path     where X = index status, Y = worktree status
            //   Rename:           XY<space>old_path -> new_path  (path is the
            //                     TARGET — what's at the worktree root after)
            // So `raw[3:]` is the path WITH the rename arrow on rename entries,
            // and the bare destination path on everything else. Both are what
            // we want for the diff popup.
            var result = await _runner.RunAsync(
                worktreePath,
                new[] { "status", "--porcelain", "-uno" },
                environmentVariables: null,
                ct).ConfigureAwait(false);

            if (result.ExitCode != 0)
            {
                _logger.Debug("GetTrackedDirtyFilesAsync: non-zero exit at {Worktree}: {StdErr}",
                    worktreePath, result.StdErr);
                return Array.Empty<GitDirtyFile>();
            }

            // Parse porcelain lines: `XY<sp>PATH` where XY is exactly two
            // chars, then a single space, then the path. Anything shorter is
            // an empty/malformed line and is skipped.
            var entries = new List<GitDirtyFile>();
            foreach (var rawLine in result.StdOut.Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                // Shorter lines cannot hold the two status chars, the space and a path; the
                // trailing empty split entry is skipped here too.
                if (line.Length < 4) continue; // 2 chars + space + at least 1 char path

                var status = line.Substring(0, 2);
                // Paths with special characters come quoted by git and are kept with the quotes,
                // since no unquoting is done.
                var path = line.Substring(3);
                entries.Add(new GitDirtyFile(status, path));
            }

            return entries;
        }
        catch (OperationCanceledException)
        {
            return Array.Empty<GitDirtyFile>();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "GetTrackedDirtyFilesAsync: unexpected exception at {Worktree}", worktreePath);
            return Array.Empty<GitDirtyFile>();
        }
    }

    public async Task<string?> GetGitDirAsync(string workingDirectory, CancellationToken ct = default)
    {
        try
        {
            // `rev-parse --absolute-git-dir` returns the per-worktree `.git/`
            // admin directory. Inputs:
            //   * `<mainRepo>` → `<mainRepo>/.git`
            //   * `<mainRepo>-wt-NNN` (worktree) → `<mainRepo>/.git/worktrees/<slug>`
            // The FileSystemWatcher needs the per-worktree path because
            // HEAD writes go to `<gitdir>/HEAD`, NOT `<mainRepo>/.git/HEAD`
            // — they're two different files on the filesystem.
            var result = await _runner.RunAsync(
                workingDirectory,
                new[] { "rev-parse", "--absolute-git-dir" },
                environmentVariables: null,
                ct).ConfigureAwait(false);

            if (result.ExitCode != 0)
            {
                _logger.Debug("GetGitDirAsync: non-zero exit at {Dir}: {StdErr}",
                    workingDirectory, result.StdErr);
                return null;
            }

            var gitDir = result.StdOut.Trim();
            // Null covers both failure and empty output, so callers treat them alike.
            return string.IsNullOrEmpty(gitDir) ? null : gitDir;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "GetGitDirAsync: unexpected exception at {Dir}", workingDirectory);
            return null;
        }
    }

    public async Task<string?> ResolveDefaultBaseBranchAsync(
        string workingDirectory,
        CancellationToken ct = default)
    {
        // `git symbolic-ref --quiet refs/remotes/origin/HEAD` returns the
        // remote's advertised HEAD as a fully-qualified ref name, e.g.
        // `refs/remotes/origin/main`. --quiet suppresses the stderr noise on
        // missing-symref failures (which shows up in some clones — e.g. ones
        // that were made with `git remote set-head origin -d`).
        var symRef = await _runner.RunAsync(
            workingDirectory,
            new[] { "symbolic-ref", "--quiet", "refs/remotes/origin/HEAD" },
            environmentVariables: null,
            ct).ConfigureAwait(false);

        if (symRef.ExitCode == 0)
        {
            var full = symRef.StdOut.Trim();
            if (full.StartsWith("refs/remotes/", StringComparison.Ordinal))
            {
                // For example "refs/remotes/origin/main" becomes "origin/main", ready to pass as a
                // start point or merge base.
                return full.Substring("refs/remotes/".Length);
            }

            if (!string.IsNullOrEmpty(full))
            {
                // Not in the fully-qualified form — return whatever the
                // symref resolved to.
                return full;
            }
        }

        // Fallback for clones where origin/HEAD isn't pointed — try the two
        // most common conventional names in order. Use show-ref --verify to
        // confirm the ref exists; an unconditional return would mis-report
        // for non-origin remotes.
        if (await RefExistsAsync(workingDirectory, "refs/remotes/origin/main", ct).ConfigureAwait(false))
        {
            // main is tried before master, so a clone with both reports origin/main.
            return "origin/main";
        }

        if (await RefExistsAsync(workingDirectory, "refs/remotes/origin/master", ct).ConfigureAwait(false))
        {
            return "origin/master";
        }

        _logger.Debug("ResolveDefaultBaseBranchAsync: no origin default branch resolvable at {Dir}",
            workingDirectory);
        // Only the origin remote is consulted; repos whose remote has another name end up here.
        return null;
    }

    public async Task<string?> GetMergeBaseAsync(
        string worktreePath,
        string baseRef,
        CancellationToken ct = default)
    {
        // Unlike the fetch and status helpers, exceptions from the runner propagate out of this
        // method.
        var result = await _runner.RunAsync(
            worktreePath,
            new[] { "merge-base", baseRef, "HEAD" },
            environmentVariables: null,
            ct).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            _logger.Debug("GetMergeBaseAsync: non-zero exit at {Dir} (base {Base}): {StdErr}",
                worktreePath, baseRef, result.StdErr);
            return null;
        }

        var sha = result.StdOut.Trim();
        // Returns the full SHA as printed; git prints one base even when several exist.
        return string.IsNullOrEmpty(sha) ? null : sha;
    }

    public async Task<DiffModel> GetCommittedDiffAsync(
        string worktreePath,
        string leftRef,
        string rightRef = "HEAD",
        int contextLines = DefaultDiffContextLines,
        string? path = null,
        CancellationToken ct = default)
    {
        var args = BuildDiffArgs(contextLines, new[] { leftRef, rightRef }, path);

        var result = await _runner.RunAsync(worktreePath, args, environmentVariables: null, ct).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            _logger.Debug("GetCommittedDiffAsync: non-zero exit at {Dir} ({Left}→{Right}): {StdErr}",
                worktreePath, leftRef, rightRef, result.StdErr);
            // A bad ref yields an empty diff rather than an error, so the UI cannot tell "no
            // changes" from "failed".
            return DiffModel.Empty;
        }

        return GitDiffParser.Parse(result.StdOut, DiffOrigin.Committed);
    }

    public async Task<DiffModel> GetWorkingTreeDiffAsync(
        string worktreePath,
        string sinceRef = "HEAD",
        int contextLines = DefaultDiffContextLines,
        string? path = null,
        CancellationToken ct = default)
    {
        // A single ref diffs the working tree against it, covering staged and unstaged tracked
        // changes but not untracked files.
        var args = BuildDiffArgs(contextLines, new[] { sinceRef }, path);

        var result = await _runner.RunAsync(worktreePath, args, environmentVariables: null, ct).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            _logger.Debug("GetWorkingTreeDiffAsync: non-zero exit at {Dir} (since {Since}): {StdErr}",
                worktreePath, sinceRef, result.StdErr);
            return DiffModel.Empty;
        }

        return GitDiffParser.Parse(result.StdOut, DiffOrigin.Uncommitted);
    }

    private static string[] BuildDiffArgs(int contextLines, IReadOnlyList<string> refs, string? path)
    {
        // `--find-renames` is set explicitly so host configuration cannot
        // turn rename detection off. `--no-color` is defensive — a
        // `color.ui=always` global config in `~/.gitconfig` could otherwise
        // inject ANSI sequences into the captured stdout.
        var list = new List<string>(6 + refs.Count) { "diff", "--find-renames", "--no-color" };
        // The -U flag is only added when it differs from git's default, keeping the default
        // command line minimal.
        if (contextLines != DefaultDiffContextLines)
        {
            // Invariant culture keeps the number ASCII digits regardless of the host locale.
            list.Add($"-U{contextLines.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        }

        list.AddRange(refs);

        // Pathspec separator — the double dash makes the boundary between
        // refspecs and pathspecs explicit for git's argument parser.
        if (path != null)
        {
            // Without "--", a path that matches a ref name would be read as a revision.
            list.Add("--");
            list.Add(path);
        }

        return list.ToArray();
    }

    public async Task<IReadOnlyList<string>?> ListWorkspaceFilesAsync(
        string worktreePath,
        CancellationToken ct = default)
    {
        try
        {
            var result = await _runner.RunAsync(
                worktreePath,
                new[] { "ls-files", "--cached", "--others", "--exclude-standard", "-z" },
                environmentVariables: null,
                ct).ConfigureAwait(false);

            if (result.ExitCode != 0)
            {
                _logger.Debug("ListWorkspaceFilesAsync: non-zero exit at {Dir}: {StdErr}",
                    worktreePath, result.StdErr);
                // Null, not an empty list, signals failure so callers can tell it from an empty
                // repo.
                return null;
            }

            // -z + '\0' split: paths can contain '\n' so the NUL
            // delimiter is mandatory. RemoveEmptyEntries drops the trailing
            // empty entry after the final NUL.
            var paths = new List<string>();
            foreach (var raw in result.StdOut.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                paths.Add(raw);
            }

            return paths;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ListWorkspaceFilesAsync: unexpected exception at {Dir}", worktreePath);
            return null;
        }
    }

    public async Task<IReadOnlyList<CommitInfo>> ListCommitsAsync(
        string worktreePath,
        string baseRef,
        CancellationToken ct = default)
    {
        var result = await _runner.RunAsync(
            worktreePath,
            new[] { "log", "--format=%H%x09%s", $"{baseRef}..HEAD" },
            environmentVariables: null,
            ct).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            _logger.Debug("ListCommitsAsync: non-zero exit at {Dir} (base {Base}): {StdErr}",
                worktreePath, baseRef, result.StdErr);
            return Array.Empty<CommitInfo>();
        }

        var commits = new List<CommitInfo>();
        foreach (var rawLine in result.StdOut.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0) continue;

            var tabIdx = line.IndexOf('\t');
            if (tabIdx < 0)
            {
                // A line without a tab is kept whole as the hash with an empty subject.
                commits.Add(new CommitInfo(line, string.Empty));
                continue;
            }

            commits.Add(new CommitInfo(line.Substring(0, tabIdx), line.Substring(tabIdx + 1)));
        }

        return commits;
    }
}
