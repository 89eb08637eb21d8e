using GardaBex.Git;

namespace GardaBex.Tests.Git;

public sealed class GitServiceTests
{
    [Fact]
    public async Task Lists_local_and_remote_only_branches_newest_first_and_checks_out_a_remote_one_as_tracking()
    {
        using var repo = new GitTestRepo();
        repo.GitIn(repo.Root, "init", "-q", "--bare", "-b", "main", "origin.git");
        repo.Git("remote", "add", "origin", Path.Combine(repo.Root, "origin.git"));
        repo.Git("push", "-q", "origin", "main");
        repo.Git("checkout", "-q", "-b", "gone");
        repo.Write("b.txt", "b\n");
        repo.Commit("b", "2024-02-01T00:00:00Z");
        repo.Git("push", "-q", "origin", "gone");
        repo.Git("checkout", "-q", "main");
        repo.Git("branch", "-q", "-D", "gone");
        repo.Git("checkout", "-q", "-b", "feat");
        repo.Write("c.txt", "c\n");
        repo.Commit("c", "2024-03-01T00:00:00Z");

        var branches = await repo.Service.ListBranchesAsync(repo.Dir);

        // origin/main hides behind local main; origin/gone has no local branch.
        Assert.Equal(
            new[] { ("feat", BranchKind.Local), ("origin/gone", BranchKind.Remote), ("main", BranchKind.Local) },
            branches.Select(b => (b.Name, b.Kind)));
        Assert.Equal(new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero), branches[0].LastCommitAt);
        Assert.Equal("feat", await repo.Service.GetCurrentBranchAsync(repo.Dir));

        Assert.Equal(0, (await repo.Service.CheckoutBranchAsync(repo.Dir, "origin/gone")).ExitCode);
        Assert.Equal("gone", await repo.Service.GetCurrentBranchAsync(repo.Dir));
        Assert.True(await repo.Service.HasUpstreamAsync(repo.Dir));
    }

    [Fact]
    public async Task Adds_lists_removes_and_prunes_worktrees()
    {
        using var repo = new GitTestRepo();
        var git = repo.Service;
        repo.Git("branch", "existing");
        var fresh = Path.Combine(repo.Root, "wt-fresh");
        var existing = Path.Combine(repo.Root, "wt-existing");

        Assert.Equal(0, (await git.AddWorktreeAsync(repo.Dir, fresh, "fresh", createBranch: true)).ExitCode);
        Assert.Equal(0, (await git.AddWorktreeAsync(repo.Dir, existing, "existing", createBranch: false)).ExitCode);

        Assert.Equal(
            new[] { (repo.Dir, "main", true), (existing, "existing", false), (fresh, "fresh", false) },
            (await git.ListWorktreesAsync(repo.Dir)).Select(w => (w.Path, w.Branch, w.IsMain)));
        Assert.Equal(repo.Dir, await git.GetMainRepoPathAsync(fresh));
        Assert.True(await ((IGitService)git).IsLinkedWorktreeAsync(fresh));

        Assert.Equal(0, (await git.RemoveWorktreeAsync(repo.Dir, fresh)).ExitCode);
        Assert.False(Directory.Exists(fresh));
        Directory.Delete(existing, recursive: true);
        Assert.True((await git.ListWorktreesAsync(repo.Dir)).Single(w => w.Path == existing).IsPrunable);
        Assert.Equal(0, (await git.PruneWorktreesAsync(repo.Dir)).ExitCode);
        Assert.Equal(new[] { repo.Dir }, (await git.ListWorktreesAsync(repo.Dir)).Select(w => w.Path));
    }

    [Fact]
    public async Task Switches_branch_plain_carrying_changes_and_with_stash()
    {
        using var repo = new GitTestRepo();
        var git = repo.Service;
        repo.Write("a.txt", "1\n2\n3\n4\n5\n");
        repo.Commit("five lines");
        repo.Git("checkout", "-q", "-b", "other");
        repo.Write("a.txt", "one\n2\n3\n4\n5\n");
        repo.Commit("other edits line 1");

        Assert.Equal(0, (await git.CheckoutBranchAsync(repo.Dir, "main")).ExitCode);
        Assert.Equal("main", await git.GetCurrentBranchAsync(repo.Dir));

        repo.Write("a.txt", "1\n2\n3\n4\nfive\n");
        repo.Write("untracked.txt", "u\n");
        Assert.Equal(new[] { new GitDirtyFile(" M", "a.txt") }, await git.GetTrackedDirtyFilesAsync(repo.Dir));
        Assert.Equal((true, 2), await git.GetWorktreeStatusAsync(repo.Dir));

        // A plain switch refuses to overwrite the edit; -m carries it onto the other branch.
        var refused = await git.CheckoutBranchAsync(repo.Dir, "other");
        Assert.NotEqual(0, refused.ExitCode);
        Assert.StartsWith("Uncommitted changes", GitCheckoutFailure.Explain("other", refused.StdErr));
        Assert.Equal(0, (await git.CheckoutBranchMergeAsync(repo.Dir, "other")).ExitCode);
        Assert.Equal("other", await git.GetCurrentBranchAsync(repo.Dir));
        Assert.Equal("one\n2\n3\n4\nfive\n", repo.Read("a.txt"));

        // Stash-then-switch leaves a clean tree and a labelled stash.
        Assert.Equal(0, (await git.StashAndCheckoutBranchAsync(repo.Dir, "main")).ExitCode);
        Assert.Equal("main", await git.GetCurrentBranchAsync(repo.Dir));
        Assert.Empty(await git.GetTrackedDirtyFilesAsync(repo.Dir));
        Assert.Equal("1\n2\n3\n4\n5\n", repo.Read("a.txt"));
        Assert.Contains("ixberix: switch to main", repo.Git("stash", "list"));
    }

    [Fact]
    public async Task Committed_and_working_tree_diffs_come_back_parsed_and_commits_since_base()
    {
        using var repo = new GitTestRepo();
        var git = repo.Service;
        repo.Write("mod.txt", "1\r\n2\r\n3\r\n");
        repo.Write("del.txt", "bye\n");
        repo.Write("old.txt", "same\nsame\nsame\nsame\n");
        File.WriteAllBytes(Path.Combine(repo.Dir, "bin.dat"), new byte[] { 0, 1, 2 });
        repo.Commit("base");
        var baseSha = repo.Git("rev-parse", "HEAD").Trim();
        repo.Write("mod.txt", "1\r\nTWO\r\n3\r\n");
        File.Delete(Path.Combine(repo.Dir, "del.txt"));
        File.Move(Path.Combine(repo.Dir, "old.txt"), Path.Combine(repo.Dir, "new.txt"));
        repo.Write("add me.txt", "hi\n");
        File.WriteAllBytes(Path.Combine(repo.Dir, "bin.dat"), new byte[] { 0, 1, 3 });
        repo.Commit("change");

        var committed = await git.GetCommittedDiffAsync(repo.Dir, baseSha);

        Assert.Equal(
            new (String, String?, DiffFileChangeKind, Boolean)[]
            {
                ("add me.txt", null, DiffFileChangeKind.Added, false),
                ("bin.dat", null, DiffFileChangeKind.Modified, true),
                ("del.txt", null, DiffFileChangeKind.Deleted, false),
                ("mod.txt", null, DiffFileChangeKind.Modified, false),
                ("new.txt", "old.txt", DiffFileChangeKind.Renamed, false),
            },
            committed.Files.Select(f => (f.Path, f.OldPath, f.ChangeKind, f.IsBinary)));
        var hunk = Assert.Single(committed.Files.Single(f => f.Path == "mod.txt").Hunks);
        Assert.Equal("@@ -1,3 +1,3 @@", hunk.Header);
        Assert.Equal(
            new (DiffLineKind, String, Int32?, Int32?, DiffOrigin)[]
            {
                (DiffLineKind.Context, "1", 1, 1, DiffOrigin.Committed),
                (DiffLineKind.Deleted, "2", 2, null, DiffOrigin.Committed),
                (DiffLineKind.Added, "TWO", null, 2, DiffOrigin.Committed),
                (DiffLineKind.Context, "3", 3, 3, DiffOrigin.Committed),
            },
            hunk.Lines.Select(l => (l.Kind, l.Content, l.OldLineNumber, l.NewLineNumber, l.Origin)));

        // Without context the two edits are two hunks, each numbered from its own header; the
        // "\ No newline at end of file" after the last line is no line.
        repo.Write("mod.txt", "one\r\nTWO\r\n3\r\n4");
        var working = await git.GetWorkingTreeDiffAsync(repo.Dir, contextLines: 0);
        var added = Assert.Single(working.Files).Hunks[^1].Lines[^1];
        Assert.Equal((DiffLineKind.Added, "4", (Int32?)null, (Int32?)4, DiffOrigin.Uncommitted),
            (added.Kind, added.Content, added.OldLineNumber, added.NewLineNumber, added.Origin));

        var commit = Assert.Single(await git.ListCommitsAsync(repo.Dir, baseSha));
        Assert.Equal((repo.Git("rev-parse", "HEAD").Trim(), "change"), (commit.Hash, commit.Subject));
    }

    [Fact]
    public async Task A_refused_switch_is_explained_from_gits_own_message()
    {
        using var repo = new GitTestRepo();
        repo.Git("branch", "free");
        Assert.Equal(0, (await repo.Service.AddWorktreeAsync(repo.Dir, Path.Combine(repo.Root, "wt"), "busy", createBranch: true)).ExitCode);
        async Task<String> Explain(String dir, String branch) =>
            GitCheckoutFailure.Explain(branch, (await repo.Service.CheckoutBranchAsync(dir, branch)).StdErr);

        Assert.Equal("Branch 'nope' was not found.", await Explain(repo.Dir, "nope"));
        Assert.Equal("Branch 'busy' is already checked out in another worktree.", await Explain(repo.Dir, "busy"));
        Assert.StartsWith("fatal: not a git repository", await Explain(repo.Root, "free"));
        File.WriteAllText(Path.Combine(repo.Dir, ".git", "index.lock"), "");
        Assert.Equal("Another git process is running in this repository. Try again in a moment.", await Explain(repo.Dir, "free"));
    }

    [Fact]
    public async Task A_fetch_cancelled_while_the_remote_hangs_returns_at_once_as_failed()
    {
        using var repo = new GitTestRepo();
        repo.Git("remote", "add", "origin", repo.Dir);
        repo.Git("config", "remote.origin.uploadpack", "sleep 30; git-upload-pack");
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        var result = await repo.Service.FetchAsync(repo.Dir, cts.Token);

        Assert.Equal((-1, "fetch cancelled"), (result.ExitCode, result.StdErr));
    }
}
