/*
 * Spawns real shells through ConPtySessionFactory with a fixed environment and drives them by
 * writing commands to their input and reading the output channel until it completes. The tests
 * cover running a command and reading its exit code, stopping a shell that does and one that does
 * not ignore the interrupt, and rejecting bad spawn options.
 */
using System.Text;
using GardaBex.ConPty;

namespace GardaBex.Tests.ConPty;

/// <summary>
/// Real pseudo-terminals through Porta.Pty (forkpty on Linux). The factory passes everything after
/// the executable as one argument, so commands are fed to /bin/sh as input.
/// </summary>
public sealed class ConPtySessionTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// The working directory defaults to the temp path; GBX_WORD lets a test prove the environment
    /// reached the child.
    /// </summary>
    private static Task<IPtySession> Spawn(string commandLine, string? cwd = null) =>
        new ConPtySessionFactory().SpawnAsync(new PtySpawnOptions
        {
            CommandLine = commandLine,
            WorkingDirectory = cwd ?? Path.GetTempPath(),
            Environment = new Dictionary<string, string> { ["PATH"] = "/usr/bin:/bin", ["TERM"] = "dumb", ["GBX_WORD"] = "forty-two" },
        }, None);

    private static async Task<string> ReadToEndAsync(IPtySession session)
    {
        var text = new StringBuilder();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Reads until the output channel completes when the shell exits; the ten-second token
        // cancels the read if it never does.
        await foreach (var chunk in session.Output.ReadAllAsync(timeout.Token)) text.Append(Encoding.UTF8.GetString(chunk.Span));
        return text.ToString();
    }

    [Fact]
    public async Task Shell_runs_input_and_reports_output_and_exit_code()
    {
        using var session = await Spawn("/bin/sh");
        // One line checks the variable, shell arithmetic and working directory, then exits with
        // code 3.
        await session.WriteAsync(Encoding.ASCII.GetBytes("echo \"$GBX_WORD:$((6*7)):$(pwd)\"; exit 3\n"), None);

        var output = await ReadToEndAsync(session);

        // The temp path ends with a slash and pwd prints none, hence the trim.
        Assert.Contains($"forty-two:42:{Path.GetTempPath().TrimEnd('/')}", output);
        Assert.True(SpinWait.SpinUntil(() => !session.IsRunning, TimeSpan.FromSeconds(5)));
        Assert.Equal(3, session.ExitCode);
        // Once the child has exited, even a one-byte write is refused.
        await Assert.ThrowsAsync<PtySessionClosedException>(() => session.WriteAsync(new byte[] { 0x20 }, None));
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("trap '' INT; ", true)]
    public async Task Stop_sends_ctrl_c_then_kills_after_the_grace(string prefix, bool killed)
    {
        using var session = await Spawn("/bin/sh");
        // The quotes keep the echoed input from matching before the command has run.
        await session.WriteAsync(Encoding.ASCII.GetBytes(prefix + "echo rea\"\"dy; exec /bin/sleep 30\n"), None);
        var text = new StringBuilder();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (!text.ToString().Contains("ready")) text.Append(Encoding.UTF8.GetString((await session.Output.ReadAsync(timeout.Token)).Span));

        await session.StopAsync(TimeSpan.FromMilliseconds(500), None);

        Assert.False(session.IsRunning);
        Assert.Equal(killed, session.KilledForcibly);
    }

    [Theory]
    [InlineData(" ", null)]
    [InlineData("/bin/echo hi", "/no/such/dir")]
    public async Task Spawn_rejects_bad_options_before_starting(string commandLine, string? cwd)
    {
        await Assert.ThrowsAsync<ArgumentException>(() => Spawn(commandLine, cwd));
    }
}
