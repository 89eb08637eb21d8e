/*
 * Runs the Changes tab view model over a session restored into a temp git repo and waits for each
 * diff it reports through DiffProduced. The first test shows the base list, the commit list and
 * how choosing a commit narrows the diff. The second shows that changing the context width fetches
 * the diff again with larger hunks.
 */
using GardaBex.Git;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using GardaBex.Tests.Git;
using GardaBex.UI.ChangeView;

namespace GardaBex.Tests.UI;

/// <summary>
/// The Changes tab's view model over a restored session in a temp repo: branch "feature" one commit
/// past origin/main, plus an uncommitted line.
/// </summary>
public sealed class ChangesTests
{
    [Fact]
    public async Task Changes_tab_diffs_the_session_against_its_base_and_since_a_picked_commit()
    {
        using var repo = new GitTestRepo();
        // Points origin/main and origin/HEAD at the first commit with no remote at all, so the
        // session's base resolves to origin/main.
        repo.Git("update-ref", "refs/remotes/origin/main", "HEAD");
        repo.Git("symbolic-ref", "refs/remotes/origin/HEAD", "refs/remotes/origin/main");
        repo.Git("switch", "-q", "-c", "feature");
        repo.Write("a.txt", "one\ntwo\n");
        repo.Commit("add two");
        // Left uncommitted, so the diff carries one committed and one uncommitted added line.
        repo.Write("a.txt", "one\ntwo\nthree\n");
        var commit = repo.Git("rev-parse", "HEAD").Trim();
        await using var board = await TestBoard.CreateAsync(repo.Service,
            new PersistedSession { Id = Guid.NewGuid(), Name = "work", WorkingDirectory = repo.Dir });
        DiffModel? shown = null;
        // DiffProduced keeps the last model, and the inline dispatcher runs UI work at once, so
        // the tests can poll shown from this thread.
        var changes = new ChangesViewModel(repo.Service, DefaultFileSystem.Instance, Path.Combine(board.Root, "sessions"),
            () => "Comments:", new InlineDispatcher(), TestBoard.Log) { DiffProduced = (model, _, _, _) => shown = model };

        await changes.ActivateAsync(board.Manager.Sessions.Single());
        // Waiting for two commit entries makes sure the commit list has loaded as well as the
        // first diff.
        await TestBoard.Until(() => shown is not null && !changes.IsBusy && changes.Commits.Count == 2);
        Assert.Equal("origin/main", changes.SelectedBase);
        // The first entry stands for all changes since the base. Real commits show a 7-character
        // hash, two spaces and the subject.
        Assert.Equal(["(all changes since base)", commit[..7] + "  add two"], changes.Commits.Select(c => c.Label));
        Assert.Equal([("two", DiffOrigin.Committed), ("three", DiffOrigin.Uncommitted)], Added(shown!));

        // Cleared so the wait below only ends on a diff made after the selection changes.
        shown = null;
        // Picking the "add two" commit limits the diff to changes after it, so only the
        // uncommitted line is left.
        changes.SelectedCommit = changes.Commits[1];
        await TestBoard.Until(() => shown is not null && !changes.IsBusy);
        Assert.Equal([("three", DiffOrigin.Uncommitted)], Added(shown!));
    }

    [Fact]
    public async Task Choosing_a_wider_context_width_refetches_the_diff_with_larger_hunks()
    {
        using var repo = new GitTestRepo();
        repo.Write("b.txt", string.Concat(Enumerable.Range(1, 30).Select(i => $"{i}\n")));
        repo.Commit("add b");
        // One changed line in the middle of 30 leaves room for at least 10 lines of context on
        // each side.
        repo.Write("b.txt", repo.Read("b.txt").Replace("15\n", "fifteen\n"));
        await using var board = await TestBoard.CreateAsync(repo.Service,
            new PersistedSession { Id = Guid.NewGuid(), Name = "work", WorkingDirectory = repo.Dir });
        DiffModel? shown = null;
        var changes = new ChangesViewModel(repo.Service, DefaultFileSystem.Instance, Path.Combine(board.Root, "sessions"),
            () => "Comments:", new InlineDispatcher(), TestBoard.Log) { DiffProduced = (model, _, _, _) => shown = model };

        await changes.ActivateAsync(board.Manager.Sessions.Single());
        await TestBoard.Until(() => shown is not null && !changes.IsBusy);
        // With the default context, the single hunk is 3 lines before, one removed and one added
        // line, and 3 lines after, which makes 8.
        Assert.Equal(3 + 2 + 3, Assert.Single(Assert.Single(shown!.Files).Hunks).Lines.Count);

        shown = null;
        // Setting the property alone triggers the fetch; 10 context lines each side give 22.
        changes.ContextWidth = 10;
        await TestBoard.Until(() => shown is not null && !changes.IsBusy);
        Assert.Equal(10 + 2 + 10, Assert.Single(Assert.Single(shown!.Files).Hunks).Lines.Count);
    }

    /// <summary>
    /// Expects one file, then lists every added line in all hunks as content paired with whether it
    /// was committed.
    /// </summary>
    private static IEnumerable<(string, DiffOrigin)> Added(DiffModel model) =>
        Assert.Single(model.Files).Hunks.SelectMany(h => h.Lines).Where(l => l.Kind == DiffLineKind.Added).Select(l => (l.Content, l.Origin));
}
