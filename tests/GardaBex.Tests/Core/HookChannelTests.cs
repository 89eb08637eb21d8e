using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Core.HookChannel;
using GardaBex.Core.Notifications;
using GardaBex.HookHelper;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;

namespace GardaBex.Tests.Core;

/// <summary>
/// Hook events reach a session over its per-spawn pipe, as in the app: SessionManager writes the
/// hook settings, starts the HookChannelServer and routes what arrives through HookEventRouter.
/// </summary>
public sealed class HookChannelTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("gbx-core-hook-").FullName;
    private readonly LogCapture _log = new();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static HookEvent Event(Guid correlator, HookEventKind kind, string payload) => new()
    {
        Correlator = correlator,
        ClaudeSessionId = "c-1",
        Event = kind,
        CapturedAt = DateTimeOffset.UtcNow,
        Payload = JsonDocument.Parse(payload).RootElement,
    };

    [Fact]
    public async Task Hook_events_drive_the_session_status_and_request_finish_notifications()
    {
        var id = Guid.NewGuid();
        var fs = DefaultFileSystem.Instance;
        var store = new JsonStateStore(Path.Combine(_root, "state.json"), fs, _log.Logger);
        // NotifyOnFinish is set so that finishes raise notification requests.
        await store.SaveAsync(new BoardState { Sessions = [new PersistedSession { Id = id, Name = "s", WorkingDirectory = _root, NotifyOnFinish = true }] });
        // A zero minimum working time lets this near-instant turn still raise TurnEnd. The Claude
        // root is the temp folder, which becomes the recorded session cwd.
        var manager = new SessionManager(new RecordingPty(), store, SystemClock.Instance, _log.Logger,
            new HookSettingsWriter(fs, _log.Logger), c => new HookChannelServer(c, _log.Logger), new HookEventRouter(_log.Logger),
            Path.Combine(_root, "sessions"), "/opt/ixberix/gardabex-hook", claudeRootPathProvider: () => _root)
        { MinWorkingDurationForTurnEndNotification = TimeSpan.Zero };
        await manager.LoadAsync();
        var statuses = new List<SessionStatus>();
        var notifications = new List<FinishNotificationKind>();
        manager.SessionStatusChanged += (_, e) => { lock (statuses) statuses.Add(e.NewStatus); };
        manager.SessionFinishNotificationRequested += (_, e) => { lock (notifications) notifications.Add(e.Kind); };

        await manager.SpawnAsync(id, new PtySpawnOptions { CommandLine = "claude.exe", WorkingDirectory = _root });
        var session = Assert.Single(manager.Sessions);
        // Each spawn listens on its own pipe, named "gardabex-" plus the session's correlator.
        using (var pipe = new NamedPipeClientStream(".", "gardabex-" + session.Correlator, PipeDirection.Out))
        {
            await pipe.ConnectAsync(5000);
            // Each event is one JSON line and is flushed as it is written.
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            foreach (var (kind, payload) in new[]
            {
                (HookEventKind.SessionStart, """{"source":"startup"}"""),
                (HookEventKind.UserPromptSubmit, """{"prompt":"hi"}"""),
                (HookEventKind.PreToolUse, """{"tool_name":"Bash","tool_use_id":"t1"}"""),
                (HookEventKind.PermissionRequest, """{"tool_name":"Bash","tool_use_id":"t1"}"""),
                (HookEventKind.PostToolUse, """{"tool_name":"Bash","tool_use_id":"t1"}"""),
                (HookEventKind.Stop, "{}"),
                (HookEventKind.SessionEnd, """{"reason":"logout"}"""),
            })
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(Event(session.Correlator, kind, payload)));
            }
        }

        Assert.True(SpinWait.SpinUntil(() => session.Status == SessionStatus.Stopped, TimeSpan.FromSeconds(10)));
        // The permission request moves the session to WaitingForPermission, the tool result back
        // to Working, Stop to Waiting, and a "logout" end to Stopped.
        Assert.Equal(
            [SessionStatus.Starting, SessionStatus.Running, SessionStatus.Waiting, SessionStatus.Working,
             SessionStatus.WaitingForPermission, SessionStatus.Working, SessionStatus.Waiting, SessionStatus.Stopped],
            statuses);
        // One PermissionGate from the permission request and one TurnEnd from Stop, in that order.
        Assert.Equal([FinishNotificationKind.PermissionGate, FinishNotificationKind.TurnEnd], notifications);
        Assert.True(session.IsUnseen);
        // After a prompt the session records its Claude session id, the cwd and that a turn
        // happened.
        Assert.Equal(("c-1", _root, true), (session.LastClaudeSessionId, session.LastClaudeSessionCwd, session.LastClaudeSessionHasTurn));

        await manager.RemoveAsync(id, TimeSpan.Zero);
        // Removal deletes the per-correlator folder under the sessions root.
        Assert.False(Directory.Exists(Path.Combine(_root, "sessions", session.Correlator.ToString())));
        await manager.DisposeAsync();
    }

    [Fact]
    public async Task Helper_named_in_the_hook_settings_delivers_its_event_to_the_channel()
    {
        var correlator = Guid.NewGuid();
        var helper = Path.Combine(AppContext.BaseDirectory, "gardabex-hook.dll");
        var settingsPath = await new HookSettingsWriter(DefaultFileSystem.Instance, _log.Logger).WriteAsync(correlator, _root, helper, default);
        // Settings land at <root>/<correlator>/claude-settings.json.
        Assert.Equal(Path.Combine(_root, correlator.ToString(), "claude-settings.json"), settingsPath);
        var hooks = JsonDocument.Parse(File.ReadAllText(settingsPath)).RootElement.GetProperty("hooks");
        string Command(string name) => hooks.GetProperty(name)[0].GetProperty("hooks")[0].GetProperty("command").GetString()!;
        // Every event kind gets a command with the quoted helper path, the session's pipe name and
        // the event name.
        Assert.All(Enum.GetNames<HookEventKind>(), name => Assert.Equal($"\"{helper}\" --pipe gardabex-{correlator} --event {name}", Command(name)));
        // A "*" matcher makes every tool's permission request reach the helper.
        Assert.Equal("*", hooks.GetProperty("PermissionRequest")[0].GetProperty("matcher").GetString());

        await using var server = new HookChannelServer(correlator, _log.Logger);
        // Continuations run asynchronously, so the server's receive loop never runs the test's
        // code.
        var received = new TaskCompletionSource<HookEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.HookEventReceived += (_, e) => received.TrySetResult(e);
        // The helper is a dll, so the shell runs it through dotnet.
        server.Start();
        // Run through the shell, as Claude Code runs a hook command.
        var psi = new ProcessStartInfo("/bin/sh") { RedirectStandardInput = true, ArgumentList = { "-c", "dotnet " + Command("PermissionRequest") } };
        // This keeps the helper's trace log under the temp root.
        psi.Environment["XDG_DATA_HOME"] = _root;
        using var process = Process.Start(psi)!;
        // The helper reads its payload from stdin, and session_id becomes the event's
        // ClaudeSessionId. Closing stdin gives it end of input.
        await process.StandardInput.WriteAsync("""{"session_id":"c-9","tool_name":"Bash","tool_use_id":"t1"}""");
        process.StandardInput.Close();

        var evt = await received.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal((HookEventKind.PermissionRequest, correlator, "c-9"), (evt.Event, evt.Correlator, evt.ClaudeSessionId));
        Assert.Equal("t1", HookEventRouter.TryGetToolUseId(evt));
        Assert.True(process.WaitForExit(10_000));
    }

    /// <summary>
    /// idle_prompt means Waiting, and other notification types leave the status alone. A "clear"
    /// end, matched case-sensitively, keeps the session. Any other end, even a non-object payload,
    /// stops it.
    /// </summary>
    [Theory]
    [InlineData(HookEventKind.Notification, """{"notification_type":"idle_prompt"}""", SessionStatus.Waiting)]
    [InlineData(HookEventKind.Notification, """{"notification_type":"auth_success"}""", null)]
    [InlineData(HookEventKind.SessionEnd, """{"reason":"clear"}""", null)]
    [InlineData(HookEventKind.SessionEnd, """{"reason":"Clear"}""", SessionStatus.Stopped)]
    [InlineData(HookEventKind.SessionEnd, "[]", SessionStatus.Stopped)]
    [InlineData(HookEventKind.PreCompact, "{}", null)]
    [InlineData(HookEventKind.SubagentStop, """{"agent_id":"a1"}""", null)]
    public void Payload_decides_the_status_of_notifications_and_session_ends(HookEventKind kind, string payload, SessionStatus? expected)
    {
        Assert.Equal(expected, new HookEventRouter(_log.Logger).MapToStatus(Event(Guid.Empty, kind, payload)));
    }
}
