using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Core.HookChannel;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using GardaBex.Tests.App;
using GardaBex.UI;
using GardaBex.UI.Board;
using GardaBex.UI.Terminal;

namespace GardaBex.Tests.Board;

/// <summary>
/// The board's session rules through BoardViewModel over a real SessionManager, restored from a
/// state file as the app does at start. Restarts spawn the Claude Code stand-in (stubs/ClaudeCode),
/// found on PATH; the hook helper's trace log goes under the temp root through XDG_DATA_HOME. Both
/// are process-wide, hence the non-parallel collection.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class BoardSessionTests : IAsyncLifetime
{
    private static readonly string StandInDir = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "../../../../../stubs/ClaudeCode/bin",
        Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!,
        "net10.0"));

    /// <summary>The window's parts the board needs: a terminal that shows nothing and a dispatcher that runs at once.</summary>
    private sealed class Window : ITerminalViewFactory, ITerminalView, IDispatcher
    {
        public event EventHandler<TerminalResizedEventArgs>? Resized { add { } remove { } }
        public Action<Guid>? CollapseOnSubmit { get; set; }
        public Action? Minimize { get; set; }
        public Action<int>? RecallSlot { get; set; }
        public Action<Guid>? Interrupt { get; set; }
        public Action<Guid>? RestartSession { get; set; }
        public bool HasThreadAccess => true;
        public bool TryEnqueue(Action action) { action(); return true; }
        public ITerminalView Create() => this;
        public void Attach(IPtySession session) { }
        public void Detach() { }
        public void RemoveSession(Guid sessionId) { }
        public void Focus() { }
        public void SetContextRouting(Guid sessionId, IContextRouter? contextRouter) { }
        public void SetSubmitMode(bool inverted) { }
        public void SetAppearance(Guid sessionId, string foreground, string background, string? fontFamily, int fontSize, double lineHeight) { }
        public void Dispose() { }
    }

    private readonly string _root = Directory.CreateTempSubdirectory("gbx-board-").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly List<SessionManager> _managers = [];

    public Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("PATH", StandInDir + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        foreach (var manager in _managers)
        {
            foreach (var session in manager.Sessions)
            {
                await manager.StopAsync(session.Id, TimeSpan.FromSeconds(3));
            }
            await manager.DisposeAsync();
        }
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Restored_cards_are_spread_apart_with_one_holder_per_slot_and_a_rename_reaches_the_next_start()
    {
        var (_, board) = await BoardAsync(Seed("a", _root, slot: 1), Seed("b", _root, slot: 1));
        var (a, b) = (board.Sessions[0], board.Sessions[1]);
        Assert.Equal([("a", 1), ("b", null)], board.Sessions.Select(c => (c.Name, c.SlotNumber)));
        Assert.NotEqual((a.X, a.Y), (b.X, b.Y));

        await board.RenameSessionAsync(b.SessionId, "  bee ");
        await board.RenameSessionAsync(a.SessionId, "   ");

        Assert.Equal(["a", "bee"], board.Sessions.Select(c => c.Name));
        Assert.Equal(["a", "bee"], (await BoardAsync()).Board.Sessions.Select(c => c.Name));
    }

    [Fact]
    public async Task Remove_all_stopped_removes_stopped_and_errored_sessions_and_keeps_a_restarted_one()
    {
        var (manager, board) = await BoardAsync(
            Seed("live", _root), Seed("lost", Path.Combine(_root, "gone")), Seed("idle", _root));
        await board.RestartSessionAsync(board.Sessions[0]);
        await board.RestartSessionAsync(board.Sessions[1]);
        Assert.Equal([SessionStatus.Running, SessionStatus.Errored, SessionStatus.Stopped],
            board.Sessions.Select(c => c.Status == SessionStatus.Waiting ? SessionStatus.Running : c.Status));

        await board.RemoveAllStoppedCommand.ExecuteAsync(null);

        Assert.Equal(["live"], board.Sessions.Select(c => c.Name));
        Assert.Equal(["live"], manager.Sessions.Select(s => s.Name));
    }

    private static PersistedSession Seed(string name, string dir, int? slot = null) =>
        new() { Id = Guid.NewGuid(), Name = name, WorkingDirectory = dir, SlotNumber = slot };

    /// <summary>Saves <paramref name="seed"/> (if any) as the board state, then restores a manager and its board from it.</summary>
    private async Task<(SessionManager Manager, BoardViewModel Board)> BoardAsync(params PersistedSession[] seed)
    {
        var log = Serilog.Core.Logger.None;
        var store = new JsonStateStore(Path.Combine(_root, "state.json"), DefaultFileSystem.Instance, log);
        if (seed.Length > 0) await store.SaveAsync(new BoardState { Sessions = seed });
        var manager = new SessionManager(
            new ConPtySessionFactory(), store, SystemClock.Instance, log,
            new HookSettingsWriter(DefaultFileSystem.Instance, log), correlator => new HookChannelServer(correlator, log),
            new HookEventRouter(log), Path.Combine(_root, "sessions"), Path.Combine(AppContext.BaseDirectory, "gardabex-hook"),
            claudeRootPathProvider: () => Path.Combine(_root, ".claude"));
        _managers.Add(manager);
        await manager.LoadAsync();
        var window = new Window();
        return (manager, new BoardViewModel(manager, window, window, store, log));
    }
}
