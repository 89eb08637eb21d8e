using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Core.HookChannel;
using GardaBex.Git;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using GardaBex.UI.Board;
using GardaBex.UI.Terminal;

namespace GardaBex.Tests.UI;

/// <summary>
/// The board as the composition root joins it, over a temp data root: the session manager over the
/// real PTY factory and JSON state store (loaded from <c>seed</c>, nothing spawned), and the board
/// view model with the given git service, a JSON recents store and the inline dispatcher. The focus
/// view's single terminal is a WebView2 control, which needs WinRT, so the factory hands out none.
/// </summary>
internal sealed class TestBoard : IAsyncDisposable
{
    public static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;

    public readonly string Root = Directory.CreateTempSubdirectory("gbx-ui-").FullName;
    public readonly JsonRecentDirectoriesStore Recents;
    public readonly SessionManager Manager;
    public BoardViewModel Board { get; private set; } = null!;

    private TestBoard(IGitService git)
    {
        Recents = new JsonRecentDirectoriesStore(Path.Combine(Root, "recents.json"), DefaultFileSystem.Instance, Log);
        var state = new JsonStateStore(Path.Combine(Root, "state.json"), DefaultFileSystem.Instance, Log);
        Manager = new SessionManager(
            new ConPtySessionFactory(), state, SystemClock.Instance, Log,
            new HookSettingsWriter(DefaultFileSystem.Instance, Log), correlator => new HookChannelServer(correlator, Log),
            new HookEventRouter(Log), Path.Combine(Root, "sessions"), Path.Combine(Root, "gardabex-hook"),
            gitService: git, claudeRootPathProvider: () => Path.Combine(Root, ".claude"));
    }

    public static Task<TestBoard> CreateAsync(IGitService git, params PersistedSession[] seed) =>
        CreateAsync(git, null, null, seed);

    public static async Task<TestBoard> CreateAsync(
        IGitService git, ISettingsStore? settingsStore, GardaBex.Core.Updates.IUpdateService? updateService, params PersistedSession[] seed)
    {
        var board = new TestBoard(git);
        var state = new JsonStateStore(Path.Combine(board.Root, "state.json"), DefaultFileSystem.Instance, Log);
        await state.SaveAsync(new BoardState { Sessions = seed });
        await board.Manager.LoadAsync();
        board.Board = new BoardViewModel(
            board.Manager, new NoTerminalViews(), new InlineDispatcher(), state, Log,
            settingsStore: settingsStore, gitService: git, isGitAvailable: true,
            recentDirectoriesStore: board.Recents, updateService: updateService);
        return board;
    }

    /// <summary>Polls for work the view models finish on the thread pool after their command returns.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.True(condition(), "timed out after 10 s");
    }

    public async ValueTask DisposeAsync()
    {
        await Manager.DisposeAsync();
        Directory.Delete(Root, recursive: true);
    }

    private sealed class NoTerminalViews : ITerminalViewFactory
    {
        public ITerminalView Create() => null!;

        public void Dispose() { }
    }
}
