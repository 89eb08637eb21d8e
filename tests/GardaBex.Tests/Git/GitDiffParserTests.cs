using GardaBex.Git;

namespace GardaBex.Tests.Git;

public class GitDiffParserTests
{
    /// <summary>Each file as "Kind old->new" then its lines as "marker old/new:content", hunks split by "|".</summary>
    private static String Summarize(DiffModel model) => String.Join(" ; ", model.Files.Select(f =>
        $"{f.ChangeKind} {f.OldPath}->{f.Path}" + String.Concat(f.Hunks.Select(h => " |" + String.Concat(h.Lines.Select(l =>
            $" {(l.Kind == DiffLineKind.Added ? '+' : l.Kind == DiffLineKind.Deleted ? '-' : '=')}{l.OldLineNumber}/{l.NewLineNumber}:{l.Content}"))))));

    [Theory]
    // CRLF output: the CR is not part of paths or content.
    [InlineData("diff --git a/x b/x\r\n--- a/x\r\n+++ b/x\r\n@@ -1 +1 @@\r\n-a\r\n+b\r\n", "Modified ->x | -1/:a +/1:b")]
    // "\ No newline at end of file" is no body line.
    [InlineData("diff --git a/x b/x\n--- a/x\n+++ b/x\n@@ -1 +1 @@\n-a\n\\ No newline at end of file\n+a\n", "Modified ->x | -1/:a +/1:a")]
    // A copy names both paths and has no hunks.
    [InlineData("diff --git a/x b/y\nsimilarity index 100%\ncopy from x\ncopy to y\n", "Copied x->y")]
    // Each hunk restarts numbering from its own header.
    [InlineData("diff --git a/x b/x\n--- a/x\n+++ b/x\n@@ -1,2 +1,3 @@\n a\n+b\n c\n@@ -10,2 +11 @@ f()\n d\n-e\n",
        "Modified ->x | =1/1:a +/2:b =2/3:c | =10/11:d -11/:e")]
    // git ends ---/+++ paths that hold a space with a tab.
    [InlineData("diff --git a/s p b/s p\nnew file mode 100644\n--- /dev/null\n+++ b/s p\t\n@@ -0,0 +1 @@\n+x\n", "Added ->s p | +/1:x")]
    // Deleted files keep their old path; several files come back in order.
    [InlineData("diff --git a/d b/d\ndeleted file mode 100644\n--- a/d\n+++ /dev/null\n@@ -1 +0,0 @@\n-z\ndiff --git a/m b/m\nBinary files a/m and b/m differ\n",
        "Deleted ->d | -1/:z ; Modified ->m")]
    public void ParsesTheEdgeRules(String diff, String expected)
        => Assert.Equal(expected, Summarize(GitDiffParser.Parse(diff, DiffOrigin.Committed)));
}
