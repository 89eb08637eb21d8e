/*
 * Tests board behaviour end to end. Each test saves PersistedSession seeds as the board state,
 * restores a SessionManager from them through the base class, and wraps it in a BoardViewModel
 * whose window parts do nothing. Actions go through the view model. Persistence is checked by
 * restoring a second board from the same state file. The cases cover slot conflicts and card
 * spreading on restore, renames, layout saves of per-session options, slot binding and recall,
 * removing stopped sessions, and skins and default terminal appearance saved to settings.
 */
using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Core.HookChannel;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using GardaBex.Tests.App;
using GardaBex.Tests.Sessions;
using GardaBex.UI;
using GardaBex.UI.Board;
using GardaBex.UI.Terminal;

namespace GardaBex.Tests.Board;

/// <summary>
/// The board's session rules and board-wide appearance through BoardViewModel over a real
/// SessionManager, restored from a state file as the app does at start. Restarts spawn the Claude
/// Code stand-in (stubs/ClaudeCode), found on PATH; the hook helper's trace log goes under the temp
/// root through XDG_DATA_HOME, the settings and user skins through XDG_CONFIG_HOME. All are
/// process-wide, hence the non-parallel collection.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class BoardSessionTests : StandInSessionsBase
{
    /// <summary>The window's parts the board needs: a terminal that shows nothing and a dispatcher that runs at once.</summary>
    private sealed class Window : ITerminalViewFactory, ITerminalView, IDispatcher
    {
        /// <summary>
        /// The size never changes, so subscribers are dropped instead of stored.
        /// </summary>
        public event EventHandler<TerminalResizedEventArgs>? Resized { add { } remove { } }
        public Action<Guid>? CollapseOnSubmit { get; set; }
        public Action? Minimize { get; set; }
        public Action<int>? RecallSlot { get; set; }
        public Action<Guid>? Interrupt { get; set; }
        public Action<Guid>? RestartSession { get; set; }
        public bool HasThreadAccess => true;
        /// <summary>
        /// Runs the action on the caller's thread and reports it as queued, so any board work meant
        /// for the UI thread finishes before the call returns.
        /// </summary>
        public bool TryEnqueue(Action action) { action(); return true; }
        /// <summary>
        /// One instance serves as both factory and view, so every card gets the same inert
        /// terminal.
        /// </summary>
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

    [Fact]
    public async Task Restored_cards_are_spread_apart_with_one_holder_per_slot_and_a_rename_reaches_the_next_start()
    {
        // Both seeds claim slot 1: the first in order keeps it and the second comes back without a
        // slot. Neither seed sets a position, yet the two cards must end up in different places.
        var (_, board, _) = await BoardAsync(Seed("a", Root, slot: 1), Seed("b", Root, slot: 1));
        var (a, b) = (board.Sessions[0], board.Sessions[1]);
        Assert.Equal([("a", 1), ("b", null)], board.Sessions.Select(c => (c.Name, c.SlotNumber)));
        Assert.NotEqual((a.X, a.Y), (b.X, b.Y));

        // Names are trimmed, so "  bee " becomes "bee", while an all-blank name is ignored and "a"
        // keeps its name.
        await board.RenameSessionAsync(b.SessionId, "  bee ");
        await board.RenameSessionAsync(a.SessionId, "   ");

        Assert.Equal(["a", "bee"], board.Sessions.Select(c => c.Name));
        // Restoring with no seed reads the state file the renames wrote, so the names survive a
        // new start.
        Assert.Equal(["a", "bee"], (await BoardAsync()).Board.Sessions.Select(c => c.Name));
    }

    [Fact]
    public async Task The_layout_save_keeps_notify_on_finish_model_and_effort_for_the_next_start()
    {
        // The three per-session options are set only in the seed; the layout save has to write
        // them back for the next restore to see them.
        var (_, board, _) = await BoardAsync(Seed("a", Root) with { NotifyOnFinish = true, Model = "opus", Effort = "high" });

        await board.PersistLayoutCommand.ExecuteAsync(null);

        var session = (await BoardAsync()).Manager.Sessions.Single();
        Assert.Equal((true, "opus", "high"), (session.NotifyOnFinish, session.Model, session.Effort));
    }

    [Fact]
    public async Task A_slot_has_one_holder_recall_focuses_it_and_the_binding_reaches_the_next_start()
    {
        var (_, board, store) = await BoardAsync(Seed("a", Root), Seed("b", Root));
        var (a, b) = (board.Sessions[0], board.Sessions[1]);

        // Binding 2 and then unbinding it leaves slot 2 empty, so recalling it focuses nothing.
        // Binding slot 1 to b takes the slot from a, and recalling 1 then focuses b.
        board.BindSlot(1, a);
        board.BindSlot(2, b);
        board.UnbindSlot(2);
        board.RecallSlot(2);
        Assert.Null(board.FocusedSession);
        board.BindSlot(1, b);
        board.RecallSlot(1);

        // a lost its slot when b took slot 1.
        Assert.Equal([null, 1], board.Sessions.Select(c => c.SlotNumber));
        Assert.Equal(b.SessionId, board.FocusedSession?.Id);
        // The board's saves are not awaited; an update that changes nothing waits for them on the store's lock.
        await store.UpdateAsync(s => s);
        Assert.Equal([null, 1], (await BoardAsync()).Board.Sessions.Select(c => c.SlotNumber));
    }

    [Fact]
    public async Task Remove_all_stopped_removes_stopped_and_errored_sessions_and_keeps_a_restarted_one()
    {
        // "lost" points at a folder that does not exist, so its restart ends in Errored; "idle" is
        // never restarted and stays Stopped.
        var (manager, board, _) = await BoardAsync(
            Seed("live", Root), Seed("lost", Path.Combine(Root, "gone")), Seed("idle", Root));
        await board.RestartSessionAsync(board.Sessions[0]);
        await board.RestartSessionAsync(board.Sessions[1]);
        // A running session may already be Waiting, so Waiting is counted as Running to keep the
        // check stable.
        Assert.Equal([SessionStatus.Running, SessionStatus.Errored, SessionStatus.Stopped],
            board.Sessions.Select(c => c.Status == SessionStatus.Waiting ? SessionStatus.Running : c.Status));

        await board.RemoveAllStoppedCommand.ExecuteAsync(null);

        // Both the board and the manager drop "lost" and "idle", leaving only the restarted
        // session.
        Assert.Equal(["live"], board.Sessions.Select(c => c.Name));
        Assert.Equal(["live"], manager.Sessions.Select(s => s.Name));
    }

    [Fact]
    public async Task An_installed_skin_becomes_the_board_skin_and_a_default_appearance_reaches_settings_and_inheriting_sessions()
    {
        // A skin folder under the user skins path, with an index page and a manifest whose id
        // "neon" matches the folder name.
        var neon = Directory.CreateDirectory(Path.Combine(PersistencePaths.UserSkinsFolderPath, "neon")).FullName;
        File.WriteAllText(Path.Combine(neon, "index.html"), "<html></html>");
        File.WriteAllText(Path.Combine(neon, "manifest.json"), """{"schema":"gardabex-skin/1","id":"neon","name":"Neon","version":"1.0.0","size":{"width":100,"height":100},"renders":["Running"],"fallback":"default-card"}""");
        // "own" sets its full terminal appearance and "inherits" sets none, so only "inherits"
        // should follow the board defaults.
        var (manager, store) = await RestoreAsync(null, Seed("inherits", Root), Seed("own", Root) with
        {
            TerminalForeground = "#ffffff", TerminalBackground = "#000000", TerminalFontFamily = "monospace", TerminalFontSize = 12, TerminalLineHeight = 1.0,
        });
        // Built without a path, so it uses the default settings file.
        var settings = new JsonSettingsStore(DefaultFileSystem.Instance, Serilog.Core.Logger.None);
        var window = new Window();
        // Unlike BoardAsync, this board gets a settings store, which receives the skin choice and
        // the default appearance.
        var board = new BoardViewModel(manager, window, window, store, Serilog.Core.Logger.None, settingsStore: settings);

        await board.ApplySkinAsync("neon");
        await board.SaveDefaultTerminalAppearanceAsync("#eeeeee", "#101010", "monospace", 14, 1.2);

        var saved = await settings.LoadAsync();
        Assert.Equal("neon", board.ActiveSkin.Manifest.Id);
        Assert.Equal(("neon", "#101010", 14), (saved.ActiveSkinId, saved.TerminalBackground, saved.TerminalFontSize));
        // Sessions are listed in seed order; "inherits" now reports the new default background as
        // its effective background.
        Assert.Equal(["#101010", null], manager.Sessions.Select(s => s.EffectiveTerminalBackground));
    }

    /// <summary>
    /// Seeds carry a fresh id and no position, so placement is left to the restore.
    /// </summary>
    private static PersistedSession Seed(string name, string dir, int? slot = null) =>
        new() { Id = Guid.NewGuid(), Name = name, WorkingDirectory = dir, SlotNumber = slot };

    /// <summary>Saves <paramref name="seed"/> (if any) as the board state, then restores a manager and its board from it.</summary>
    private async Task<(SessionManager Manager, BoardViewModel Board, JsonStateStore Store)> BoardAsync(params PersistedSession[] seed)
    {
        // With no seeds, nothing is saved first, so the restore reads whatever an earlier board in
        // the same test wrote.
        var (manager, store) = await RestoreAsync(null, seed);
        var window = new Window();
        return (manager, new BoardViewModel(manager, window, window, store, Serilog.Core.Logger.None), store);
    }
}
