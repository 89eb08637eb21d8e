/*
 * Tests the change view's two pieces. The first merges a committed diff over the full working-tree
 * diff so that each line is tagged with where it comes from. The second is the comment basket: it
 * pins review comments to file lines, marks as stale any comment the diff no longer backs, saves
 * them to a per-session file, and pastes them all into a terminal in one bracketed paste before
 * emptying itself.
 */
using System.Text;
using GardaBex.Core.ChangeView;
using GardaBex.Git;
using GardaBex.Persistence;

namespace GardaBex.Tests.Core;

public sealed class ChangeViewTests : IDisposable
{
    /// <summary>Working tree against the base: "old" removed, four lines added.</summary>
    private const string FullDiff = """
        diff --git a/src/a.cs b/src/a.cs
        --- a/src/a.cs
        +++ b/src/a.cs
        @@ -1,3 +1,6 @@
         class A
        -old
        +one
        +two
        +}
        +}
         end
        diff --git a/img.png b/img.png
        Binary files a/img.png and b/img.png differ

        """;

    /// <summary>What the commits already hold: "old" removed, "one" and one "}" added.</summary>
    private const string CommittedDiff = """
        diff --git a/src/a.cs b/src/a.cs
        --- a/src/a.cs
        +++ b/src/a.cs
        @@ -1,3 +1,4 @@
         class A
        -old
        +one
        +}
         end

        """;

    private readonly string _root = Directory.CreateTempSubdirectory("gbx-core-cv-").FullName;
    private readonly LogCapture _log = new();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Overlay_tags_lines_the_commits_hold_as_committed_and_the_rest_as_uncommitted()
    {
        var full = GitDiffParser.Parse(FullDiff, DiffOrigin.Uncommitted);

        // Lines are matched in order. The committed diff holds one "}", so the first added "}" is
        // tagged committed and the second uncommitted; "two" appears only in the full diff.
        var merged = DiffOverlay.Merge(full, GitDiffParser.Parse(CommittedDiff, DiffOrigin.Committed));

        Assert.Equal(
            [
                (DiffLineKind.Context, "class A", DiffOrigin.Committed), (DiffLineKind.Deleted, "old", DiffOrigin.Committed),
                (DiffLineKind.Added, "one", DiffOrigin.Committed), (DiffLineKind.Added, "two", DiffOrigin.Uncommitted),
                (DiffLineKind.Added, "}", DiffOrigin.Committed), (DiffLineKind.Added, "}", DiffOrigin.Uncommitted),
                (DiffLineKind.Context, "end", DiffOrigin.Committed),
            ],
            merged.Files[0].Hunks.Single().Lines.Select(l => (l.Kind, l.Content, l.Origin)));
        // The binary file has no counterpart in the committed diff and passes through as the same
        // object.
        Assert.Same(full.Files[1], merged.Files[1]);
    }

    [Fact]
    public async Task Basket_pins_comments_marks_stale_ones_persists_and_flushes_one_paste()
    {
        var path = CommentBasketStore.PathFor(_root, Guid.NewGuid());
        var basket = new CommentBasketService(new CommentBasketStore(path, DefaultFileSystem.Instance, _log.Logger));
        await basket.AddOrUpdateAsync("src/a.cs", 3, "first thought");
        await basket.AddOrUpdateAsync("src/a.cs", 2, "why gone?", onDeletedLine: true);
        await basket.AddOrUpdateAsync("src/a.cs", 6, "too late?", onDeletedLine: true);
        await basket.AddOrUpdateAsync(@"src\b.cs", 1, "typo");
        // Same file and line as the first comment, so it replaces "first thought" instead of
        // adding an entry.
        await basket.AddOrUpdateAsync("src/a.cs", 3, "name it better");

        await basket.ReconcileAsync(GitDiffParser.Parse(FullDiff, DiffOrigin.Uncommitted));

        // A second service over the same file proves the entries and their stale flags were saved.
        var reloaded = new CommentBasketService(new CommentBasketStore(path, DefaultFileSystem.Instance, _log.Logger));
        await reloaded.LoadAsync();
        Assert.Equal(
            [("src/a.cs", 3, false, "name it better"), ("src/a.cs", 2, false, "why gone?"), ("src/a.cs", 6, true, "too late?"), (@"src\b.cs", 1, true, "typo")],
            reloaded.Entries.Select(e => (e.FilePath, e.Line, e.IsStale, e.Comment)));

        var pty = new RecordingPty();
        // The paste is wrapped in bracketed-paste markers and ends with a carriage return;
        // backslashes in paths become forward slashes, and deleted-line comments are labelled as
        // removed lines.
        await reloaded.FlushAsync(pty, " ");

        Assert.Equal(
            "\x1b[200~Please address these review comments:\n- @src/a.cs:3 — name it better\n- @src/a.cs:2 (removed line) — why gone?"
            + "\n- @src/a.cs:6 (removed line) — too late?\n- @src/b.cs:1 — typo\x1b[201~\r",
            Encoding.UTF8.GetString(pty.Written.ToArray()));
        // Flushing empties both the basket and its saved file.
        Assert.Empty(reloaded.Entries);
        Assert.Empty((await new CommentBasketStore(path, DefaultFileSystem.Instance, _log.Logger).LoadAsync()).Entries);
    }
}
