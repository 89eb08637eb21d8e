using GardaBex.Git;
using GardaBex.Persistence.Models;

namespace GardaBex.Tests.Git;

public class GitProcessRunnerTests
{
    private static readonly String[] ProbeArgs = { "--config-env=gbx.probe=GBX_GIT_PROBE", "config", "--get", "gbx.probe" };

    [Fact]
    public async Task EnvironmentSetsAndANullValueRemovesAnInheritedVariable()
    {
        Environment.SetEnvironmentVariable("GBX_GIT_PROBE", "inherited");
        var runner = new GitProcessRunner(new Settings(), GitTestRepo.Log);
        var dir = Path.GetTempPath();

        Assert.Equal("given", (await runner.RunAsync(dir, ProbeArgs, new Dictionary<String, String?> { ["GBX_GIT_PROBE"] = "given" })).StdOut.Trim());
        var removed = await runner.RunAsync(dir, ProbeArgs, new Dictionary<String, String?> { ["GBX_GIT_PROBE"] = null });
        Assert.NotEqual(0, removed.ExitCode);
        Assert.Contains("GBX_GIT_PROBE", removed.StdErr);
    }

    [Fact]
    public async Task CancellingALongRunThrowsOperationCanceled()
    {
        var runner = new GitProcessRunner(new Settings(), GitTestRepo.Log);
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => runner.RunAsync(Path.GetTempPath(), new[] { "-c", "alias.nap=!sleep 30", "nap" }, null, cts.Token));
    }
}
