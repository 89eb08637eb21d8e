using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Core.HookChannel;
using GardaBex.HookHelper;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using GardaBex.Tests.App;

namespace GardaBex.Tests.Sessions;

/// <summary>
/// Sessions end to end, joined as the composition root joins them: SessionManager over the real
/// PTY factory, the JSON state store under a temp data root, the hook settings writer, a hook pipe
/// server per spawn, the router and the built gardabex-hook. claude.exe is the stand-in built from
/// stubs/ClaudeCode, found on PATH. Sessions are put on the board the way the app restores it at
/// start (state file, then LoadAsync). The hook helper's trace log goes under the temp root through
/// XDG_DATA_HOME, which the spawned processes inherit from this one.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class SessionJobTests : StandInSessionsBase
{
    private readonly List<string> _log = [];

    [Fact]
    public async Task Started_session_runs_then_waits_once_claude_reports_SessionStart()
    {
        var (_, session) = await StartAsync();

        Assert.Equal(["Starting", "Running", "Waiting"], Logged());
        Assert.Equal(session.WorkingDirectory, session.LastClaudeSessionCwd);
        Assert.NotNull(session.LastClaudeSessionId);
    }

    [Fact]
    public async Task Prompt_works_then_waits_and_only_a_turn_past_the_minimum_requests_a_finish_notification()
    {
        var (manager, session) = await StartAsync();
        lock (_log) _log.Clear();

        manager.MinWorkingDurationForTurnEndNotification = TimeSpan.FromHours(1);
        await TypeAsync(session, "hello");
        manager.MinWorkingDurationForTurnEndNotification = TimeSpan.Zero;
        await TypeAsync(session, "again");

        await Until(() => Logged().Length == 5);
        Assert.Equal(["Working", "Waiting", "Working", "Waiting", "Finish:TurnEnd"], Logged());
    }

    [Fact]
    public async Task Stopped_session_restarts_with_resume_after_a_turn_in_the_same_folder()
    {
        var (manager, session) = await StartAsync();
        var conversation = session.LastClaudeSessionId;
        await TypeAsync(session, "hello");

        await manager.StopAsync(session.Id, TimeSpan.FromSeconds(5));
        Assert.Equal((SessionStatus.Stopped, null, null), (session.Status, session.LastError, session.PtySession));

        await manager.RestartAsync(session.Id);
        Assert.Equal(SessionStatus.Waiting, session.Status);
        // argv of the spawned claude.exe; on Linux its arguments arrive as one string. Under load the
        // kernel can read it back empty for a moment, so it is read until it isn't.
        var cmdline = $"/proc/{session.PtySession!.ProcessId}/cmdline";
        await Until(() => File.ReadAllText(cmdline).Length > 0);
        Assert.EndsWith("--resume " + conversation + "\0", File.ReadAllText(cmdline));
    }

    [Fact]
    public async Task Removing_a_session_that_waits_for_permission_ends_its_claude()
    {
        var (manager, session) = await StartAsync();
        using var claude = Process.GetProcessById(session.PtySession!.ProcessId);
        // The permission request claude would send through its hook, written to the session's pipe.
        using (var pipe = new NamedPipeClientStream(".", "gardabex-" + session.Correlator, PipeDirection.Out))
        {
            await pipe.ConnectAsync(5000);
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(new HookEvent
            {
                Correlator = session.Correlator,
                ClaudeSessionId = session.LastClaudeSessionId,
                Event = HookEventKind.PermissionRequest,
                CapturedAt = DateTimeOffset.UtcNow,
                Payload = JsonDocument.Parse("""{"tool_name":"Bash","tool_use_id":"t1"}""").RootElement,
            }));
        }
        await Until(() => session.Status == SessionStatus.WaitingForPermission);

        await manager.RemoveAsync(session.Id, TimeSpan.FromSeconds(5));

        Assert.True(claude.WaitForExit(5000));
    }

    [Fact]
    public async Task Renamed_and_removed_sessions_reach_the_state_file_a_new_manager_restores()
    {
        PersistedSession keep = Seed("keep", Root), drop = Seed("drop", Root);
        var manager = await LoadAsync(keep, drop);

        await manager.RenameAsync(keep.Id, "  kept ");
        Assert.Equal(["kept", "drop"], (await LoadAsync()).Sessions.Select(s => s.Name));

        await manager.RemoveAsync(drop.Id, TimeSpan.FromSeconds(5));
        // RemoveAsync does not save by itself; the board's next save writes the removal.
        await manager.PersistAsync();
        Assert.Equal([(keep.Id, "kept")], (await LoadAsync()).Sessions.Select(s => (s.Id, s.Name)));
    }

    [Fact]
    public async Task Session_whose_folder_is_gone_errors_without_spawning()
    {
        var missing = Path.Combine(Root, "gone");
        var manager = await LoadAsync(Seed("lost", missing));
        var session = manager.Sessions.Single();

        await manager.SpawnAsync(session.Id, new PtySpawnOptions { CommandLine = "claude.exe", WorkingDirectory = missing });

        Assert.Equal((SessionStatus.Errored, "Working directory does not exist: " + missing, null),
            (session.Status, session.LastError, session.PtySession));
    }

    private static PersistedSession Seed(string name, string dir) =>
        new() { Id = Guid.NewGuid(), Name = name, WorkingDirectory = dir, NotifyOnFinish = true };

    /// <summary>Saves <paramref name="seed"/> (if any) as the board state and loads it into a new manager.</summary>
    private async Task<SessionManager> LoadAsync(params PersistedSession[] seed) =>
        (await RestoreAsync(manager =>
        {
            manager.SessionStatusChanged += (_, e) => { lock (_log) _log.Add(e.NewStatus.ToString()); };
            manager.SessionFinishNotificationRequested += (_, e) => { lock (_log) _log.Add("Finish:" + e.Kind); };
        }, seed)).Manager;

    /// <summary>Spawns a session in a new folder and waits for claude's SessionStart.</summary>
    private async Task<(SessionManager, Session)> StartAsync()
    {
        var manager = await LoadAsync(Seed("work", Directory.CreateDirectory(Path.Combine(Root, "work")).FullName));
        var session = manager.Sessions.Single();
        await manager.SpawnAsync(session.Id, new PtySpawnOptions { CommandLine = "claude.exe", WorkingDirectory = session.WorkingDirectory });
        await Until(() => session.Status == SessionStatus.Waiting);
        return (manager, session);
    }

    /// <summary>Types a line at claude's prompt and waits for the turn to end.</summary>
    private async Task TypeAsync(Session session, string line)
    {
        var before = Logged().Length;
        await session.PtySession!.WriteAsync(Encoding.UTF8.GetBytes(line + "\r"));
        await Until(() => Logged().Skip(before).Contains("Waiting"));
    }

    private string[] Logged()
    {
        lock (_log) return [.. _log];
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(25);
        Assert.True(condition(), "timed out after 10 s");
    }
}
