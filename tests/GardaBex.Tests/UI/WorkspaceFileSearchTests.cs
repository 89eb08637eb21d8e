/*
 * Builds a temporary repository with committed files, untracked files and a file inside .git, then
 * lists it through WorkspaceFileSearch both with the git service and without it (null). It checks
 * the case-insensitive, capped ranking from Filter and that the listing is reused for the same
 * root.
 */
using GardaBex.Tests.Git;
using GardaBex.UI.Files;

namespace GardaBex.Tests.UI;

/// <summary>The @-mention file search over a temp repo, listed by git or, without git, by walking the folder.</summary>
public sealed class WorkspaceFileSearchTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Search_lists_the_workspace_and_ranks_name_prefix_hits_before_the_rest(bool withGit)
    {
        using var repo = new GitTestRepo();
        Directory.CreateDirectory(Path.Combine(repo.Dir, "src"));
        Directory.CreateDirectory(Path.Combine(repo.Dir, "docs"));
        repo.Write("src/AnApp.cs", "");
        repo.Write("docs/apple.md", "");
        // Only AnApp.cs and apple.md are committed, so App.cs appearing in both cases shows the
        // listing includes untracked files.
        repo.Commit("files");
        repo.Write("src/App.cs", "");
        repo.Write("src/zapp.cs", "");
        // app.lock starts with "app" and would rank among the prefix hits, so its absence shows
        // .git contents are left out.
        File.WriteAllText(Path.Combine(repo.Dir, ".git", "app.lock"), "");
        var search = new WorkspaceFileSearch(withGit ? repo.Service : null);

        var files = await search.EnumerateAsync(repo.Dir);

        // "APP" matches four files, App.cs and apple.md by name prefix and AnApp.cs and zapp.cs
        // inside the name; cap 3 drops zapp.cs.
        Assert.Equal(
            [("App.cs", "src/App.cs", Path.Combine(repo.Dir, "src", "App.cs")), ("apple.md", "docs/apple.md", Path.Combine(repo.Dir, "docs", "apple.md")),
             ("AnApp.cs", "src/AnApp.cs", Path.Combine(repo.Dir, "src", "AnApp.cs"))],
            WorkspaceFileSearch.Filter(files, "APP", cap: 3).Select(f => (f.Name, f.RelativePath, f.FullPath)));
        // The listing is kept per root until invalidated.
        repo.Write("app2.txt", "");
        // The trailing slash still returns the same cached instance, without app2.txt.
        Assert.Same(files, await search.EnumerateAsync(repo.Dir + "/"));
    }
}
