using GardaBex.Git;
using GardaBex.Persistence.Models;
using Serilog;

namespace GardaBex.Tests.Git;

/// <summary>
/// A throwaway repository under a fresh temp root: branch main, one commit of a.txt, driven by the
/// real git through the app's own runner and service.
/// </summary>
internal sealed class GitTestRepo : IDisposable
{
    public static readonly ILogger Log = new LoggerConfiguration().CreateLogger();

    public readonly String Root = Path.Combine(Path.GetTempPath(), "gbx-git-" + Guid.NewGuid().ToString("N"));
    public readonly String Dir;
    public readonly GitProcessRunner Runner = new(new Settings(), Log);
    public readonly GitService Service;

    public GitTestRepo()
    {
        Dir = Path.Combine(Root, "repo");
        Directory.CreateDirectory(Dir);
        Service = new GitService(Runner, Log);
        Git("init", "-q", "-b", "main");
        Git("config", "user.name", "Test");
        Git("config", "user.email", "test@example.com");
        Write("a.txt", "one\n");
        Commit("first");
    }

    public String Git(params String[] args) => GitIn(Dir, args);

    public String GitIn(String dir, params String[] args)
    {
        var result = Runner.RunAsync(dir, args).GetAwaiter().GetResult();
        Assert.True(result.ExitCode == 0, $"git {String.Join(' ', args)}: {result.StdErr}");
        return result.StdOut;
    }

    public void Write(String name, String text) => File.WriteAllText(Path.Combine(Dir, name), text);

    public String Read(String name) => File.ReadAllText(Path.Combine(Dir, name));

    /// <summary>Commits everything with a fixed committer date, so branch order is under the test's control.</summary>
    public void Commit(String message, String date = "2024-01-01T00:00:00Z")
    {
        Git("add", "-A");
        var env = new Dictionary<String, String> { ["GIT_COMMITTER_DATE"] = date, ["GIT_AUTHOR_DATE"] = date };
        var result = Runner.RunAsync(Dir, new[] { "commit", "-q", "-m", message }, env).GetAwaiter().GetResult();
        Assert.True(result.ExitCode == 0, result.StdErr);
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
