using System.Text;
using GardaBex.ConPty;
using GardaBex.Core.Shell;

namespace GardaBex.Tests.Core;

/// <summary>Companion shells in real pseudo-terminals, with /bin/sh as the shell command.</summary>
public sealed class ShellSessionManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gbx-core-shell-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static async Task<string> RunAsync(IPtySession shell, string script)
    {
        await shell.WriteAsync(Encoding.ASCII.GetBytes(script + "; exit\n"));
        var text = new StringBuilder();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await foreach (var chunk in shell.Output.ReadAllAsync(timeout.Token)) text.Append(Encoding.UTF8.GetString(chunk.Span));
        return text.ToString();
    }

    [Fact]
    public async Task Each_session_keeps_one_shell_until_it_is_reset_or_removed()
    {
        await using var shells = new ShellSessionManager(new ConPtySessionFactory(), new LogCapture().Logger);
        var id = Guid.NewGuid();

        var first = await shells.GetOrCreateAsync(id, " /bin/sh ", _dir);
        Assert.Same(first.Pty, (await shells.GetOrCreateAsync(id, "/bin/sh", _dir)).Pty);
        Assert.Same(first.Pty, shells.TryGet(id));
        Assert.Null(shells.TryGet(Guid.NewGuid()));
        Assert.Contains($"[xterm-256color:{_dir}]", await RunAsync(first.Pty!, "echo \"[$TERM:$(pwd)]\""));

        var reset = await shells.ResetAsync(id, "/bin/sh", _dir);
        Assert.True(reset.HasShell);
        Assert.NotSame(first.Pty, reset.Pty);
        Assert.Same(reset.Pty, shells.TryGet(id));

        await shells.RemoveAsync(id);
        Assert.Null(shells.TryGet(id));
        Assert.False(reset.Pty!.IsRunning);
    }

    [Fact]
    public async Task Shell_is_not_started_in_a_missing_directory()
    {
        await using var shells = new ShellSessionManager(new ConPtySessionFactory(), new LogCapture().Logger);
        var id = Guid.NewGuid();

        var result = await shells.GetOrCreateAsync(id, "/bin/sh", "/no/such/dir");

        Assert.False(result.HasShell);
        Assert.Equal("The working directory no longer exists:\n/no/such/dir", result.Error);
        Assert.Null(shells.TryGet(id));
    }
}
