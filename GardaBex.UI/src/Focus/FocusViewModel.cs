using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Core.Shell;
using GardaBex.Git;
using GardaBex.Persistence.Models;
using GardaBex.UI.ChangeView;
using GardaBex.UI.Files;
using GardaBex.UI.Terminal;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Serilog;

namespace GardaBex.UI.Focus;

public sealed partial class FocusViewModel : ObservableObject, IDisposable
{
    private readonly IDispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Action _requestCloseFocus;
    private readonly Func<Task> _restartFocused;
    private readonly Func<Guid, XamlRoot, Task>? _deleteFocused;
    private readonly IContextRouter? _contextRouter;
    private readonly ITerminalViewFactory _terminalViewFactory;
    private readonly IShellSessionManager? _shellSessions;
    private readonly Func<string>? _shellCommandProvider;
    private readonly Func<IReadOnlyList<SavedShellCommand>, Task>? _persistSavedCommands;
    private bool _suppressSavedCommandsPersist;
    private bool _disposed;

    public ITerminalView TerminalView { get; }

    public ITerminalView? ShellTerminalView { get; private set; }

    public ChangesViewModel? Changes { get; }

    public WorkspaceFileSearch WorkspaceFiles { get; }

    /// <summary>
    /// Raised synchronously each time a session is entered in focus, BEFORE
    /// the terminal is attached to a PTY. Subscribe here to seed any
    /// per-session state.
    /// </summary>
    public event Action<Session>? FocusViewEntered;

    [ObservableProperty] private Session? _focusedSession;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestartCommand))] private bool _isRestarting;
    /// <summary>Accent color of the currently focused session.</summary>
    [ObservableProperty] private string? _focusedAccentColor;
    [ObservableProperty] private string _focusedName = string.Empty;
    [ObservableProperty] private bool _isTerminalLive;
    [ObservableProperty] private bool _isShellLive;
    [ObservableProperty] private string _shellStatusMessage = string.Empty;
    /// <summary>Effective hex color of the focused terminal's background.</summary>
    [ObservableProperty] private string _effectiveTerminalBackground = string.Empty;

    public ObservableCollection<SavedShellCommand> SavedCommands { get; } = [];

    public FocusViewModel(
        ITerminalViewFactory terminalViewFactory,
        IDispatcher dispatcher,
        ILogger logger,
        Action requestCloseFocus,
        Func<Task> restartFocused,
        IContextRouter? contextRouter = null,
        Func<Guid, XamlRoot, Task>? deleteFocused = null,
        ChangesViewModel? changes = null,
        IShellSessionManager? shellSessions = null,
        Func<string>? shellCommandProvider = null,
        IReadOnlyList<SavedShellCommand>? savedCommands = null,
        Func<IReadOnlyList<SavedShellCommand>, Task>? persistSavedCommands = null,
        IGitService? gitService = null)
    {
        ArgumentNullException.ThrowIfNull(terminalViewFactory);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(requestCloseFocus);
        ArgumentNullException.ThrowIfNull(restartFocused);

        _dispatcher = dispatcher;
        _logger = logger;
        _requestCloseFocus = requestCloseFocus;
        _restartFocused = restartFocused;
        _deleteFocused = deleteFocused;
        _contextRouter = contextRouter;
        Changes = changes;
        _terminalViewFactory = terminalViewFactory;
        _shellSessions = shellSessions;
        _shellCommandProvider = shellCommandProvider;
        _persistSavedCommands = persistSavedCommands;
        WorkspaceFiles = new WorkspaceFileSearch(gitService);

        // Seed the saved-commands list backing the Shell status-bar picker
        // without triggering a persist of the values just loaded.
        if (savedCommands is not null)
        {
            // The flag is set only while the loaded values are added; OnSavedCommandsChanged is
            // hooked up only after this loop, and it also checks the flag.
            _suppressSavedCommandsPersist = true;
            foreach (var saved in savedCommands)
            {
                SavedCommands.Add(saved);
            }
            _suppressSavedCommandsPersist = false;
        }
        // Every add, replace or remove after construction persists the full list, so persists can
        // overlap; each one gets its own snapshot, and they are not ordered against each other.
        SavedCommands.CollectionChanged += OnSavedCommandsChanged;

        // Single, long-lived terminal that hosts whichever session is focused
        // at a time.
        _logger.Debug("FocusViewModel: creating ITerminalView (single instance)");
        TerminalView = terminalViewFactory.Create();
    }

    private void OnSavedCommandsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_suppressSavedCommandsPersist || _persistSavedCommands is null) return;
        // Snapshot first so the persist task owns a stable copy even if the
        // collection mutates again mid-flight.
        var snapshot = SavedCommands.ToList();
        // Fire-and-forget. PersistSavedCommandsAsync logs every failure, so no exception escapes
        // unobserved.
        _ = PersistSavedCommandsAsync(snapshot);
    }

    private async Task PersistSavedCommandsAsync(IReadOnlyList<SavedShellCommand> snapshot)
    {
        try
        {
            // The null-forgiving operator holds because OnSavedCommandsChanged returns early when
            // _persistSavedCommands is null.
            await _persistSavedCommands!(snapshot).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "FocusViewModel: persisting saved shell commands failed.");
        }
    }

    /// <summary>Adds a named command to the status-bar terminal picker.</summary>
    public SavedShellCommand? AddSavedCommand(string? title, string? command)
    {
        // A command that is empty after normalizing is rejected; for example, "\r\n  " becomes "",
        // so null is returned.
        var normalized = NormalizeCommand(command);
        if (normalized.Length == 0) return null;
        var saved = new SavedShellCommand(Guid.NewGuid().ToString("n"), NormalizeTitle(title), normalized);
        SavedCommands.Add(saved);
        return saved;
    }

    /// <summary>Replaces an existing picker entry (matched by reference) while
    /// keeping its id so stored selections continue to resolve.</summary>
    public SavedShellCommand? UpdateSavedCommand(SavedShellCommand existing, string? title, string? command)
    {
        // IndexOf compares by value equality, which a record type provides; a missing entry
        // returns null and nothing changes.
        var index = SavedCommands.IndexOf(existing);
        if (index < 0) return null;
        var normalized = NormalizeCommand(command);
        if (normalized.Length == 0) return null;
        // The with-expression keeps the Id, so anything that points at the old entry by id finds
        // the updated one. Replacing the entry by index raises a Replace change, which persists
        // the list.
        var updated = existing with { Title = NormalizeTitle(title), Command = normalized };
        SavedCommands[index] = updated;
        return updated;
    }

    /// <summary>Removes an entry from the picker.</summary>
    public void DeleteSavedCommand(SavedShellCommand command) => SavedCommands.Remove(command);

    /// <summary>
    /// Line breaks are removed rather than turned into spaces, so "git\nstatus" becomes
    /// "gitstatus". A saved command can never hold a newline of its own.
    /// </summary>
    private static string NormalizeCommand(string? command)
        => (command ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();

    private static string? NormalizeTitle(string? title)
        => string.IsNullOrWhiteSpace(title) ? null : title.Trim();

    /// <summary>
    /// Attach the (cached) terminal view to the session's PTY. Called by
    /// FocusView when navigation completes.
    /// </summary>
    public async Task EnterAsync(Session session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Detach only when the focused session changes. Entering the same session again keeps its
        // attached PTY, and the shell stays live.
        if (FocusedSession is not null && FocusedSession.Id != session.Id)
        {
            // Detach the previous PTY BEFORE pointing focus at the new
            // session.
            TerminalView.Detach();
            ShellTerminalView?.Detach();
            IsShellLive = false;
        }

        // Focused state is set before the FocusViewEntered event fires, so subscribers see the new
        // session through FocusedSession.
        FocusedSession = session;
        FocusedName = session.Name;
        FocusedAccentColor = session.AccentColor;

        // Fire the focus-entered event BEFORE attaching the PTY so subscribers
        // can seed their per-session state first.
        try { FocusViewEntered?.Invoke(session); }
        catch (Exception ex) { _logger.Warning(ex, "FocusViewEntered subscriber threw for session {Session}.", session.Id); }

        // Tell the terminal view which session it's hosting now.
        TerminalView.SetContextRouting(session.Id, _contextRouter);

        var pty = session.PtySession;
        if (pty is not null)
        {
            TerminalView.Attach(pty);
            IsTerminalLive = true;

            // Defer the focus call until the page has had a chance to land on
            // screen.
            _ = _dispatcher.TryEnqueue(() =>
            {
                // The nested TryEnqueue pushes the focus call back by two dispatcher turns instead
                // of one, so the page gets a pass to land on screen before the terminal takes
                // focus.
                _ = _dispatcher.TryEnqueue(() =>
                {
                    try { TerminalView.Focus(); } catch { /* best-effort */ }
                });
            });
        }
        else
        {
            IsTerminalLive = false;
            _logger.Warning(
                "FocusViewModel.EnterAsync: session {SessionId} ({Name}) has no live PTY — terminal view will be detached.",
                session.Id, session.Name);
        }

        // The method has no real await; the async signature is kept and it always completes
        // synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Types <paramref name="text"/> into the focused session's PTY, then returns
    /// keyboard focus to the session terminal.
    /// </summary>
    public async Task InsertIntoTerminalAsync(string text)
    {
        if (string.IsNullOrEmpty(text)) return;

        var pty = FocusedSession?.PtySession;
        if (pty is null) return;

        try
        {
            // Text is written as raw UTF-8 bytes with no newline added; the caller decides whether
            // to include Enter.
            await pty.WriteAsync(Encoding.UTF8.GetBytes(text), CancellationToken.None).ConfigureAwait(false);
            _ = _dispatcher.TryEnqueue(() =>
            {
                try { TerminalView.Focus(); } catch { /* best-effort */ }
            });
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "InsertIntoTerminalAsync failed for session {Id}", FocusedSession?.Id);
        }
    }

    /// <summary>
    /// Types <paramref name="text"/> into the focused session's shell PTY, then returns
    /// keyboard focus to the shell terminal. The shell-side counterpart of
    /// <see cref="InsertIntoTerminalAsync"/>. No-ops when no shell session is running.
    /// </summary>
    public async Task InsertIntoShellAsync(string text)
    {
        if (string.IsNullOrEmpty(text)) return;

        var session = FocusedSession;
        if (session is null || _shellSessions is null) return;

        var pty = _shellSessions.TryGet(session.Id);
        // Unlike InsertIntoTerminalAsync, this also checks IsRunning, so a shell PTY that has
        // exited receives no writes.
        if (pty is null || !pty.IsRunning) return;

        try
        {
            await pty.WriteAsync(Encoding.UTF8.GetBytes(text), CancellationToken.None).ConfigureAwait(false);
            _ = _dispatcher.TryEnqueue(() =>
            {
                try { ShellTerminalView?.Focus(); } catch { /* best-effort */ }
            });
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "InsertIntoShellAsync failed for session {Id}", session.Id);
        }
    }

    /// <summary>
    /// Create the embedded shell terminal immediately so the XAML can host it
    /// before the shell PTY is connected.
    /// </summary>
    public ITerminalView EnsureShellView()
    {
        ShellTerminalView ??= _terminalViewFactory.Create();
        return ShellTerminalView;
    }

    public async Task RevealShellAsync()
    {
        // This is a no-op until EnsureShellView has created the view, so that call must come
        // first.
        if (ShellTerminalView is null) return;

        var session = FocusedSession;
        if (session is null || _shellSessions is null)
        {
            IsShellLive = false;
            return;
        }

        // The embedded shell is a raw terminal: it must not inherit the
        // session's image-paste routing. Clear it on the shared view right away.
        ShellTerminalView.SetContextRouting(session.Id, contextRouter: null);

        var directory = ResolveFocusedDirectory();
        if (directory is null)
        {
            // The message uses the session's stored path even though the folder has been removed.
            SetShellNotLive("The working directory no longer exists:\n" + session.WorkingDirectory);
            return;
        }

        ShellSpawnResult result;
        try
        {
            // GetOrCreateAsync may return a shell that already exists for this session, so
            // revealing the shell again reuses it instead of starting another.
            result = await _shellSessions.GetOrCreateAsync(session.Id, ResolveShellCommand(), directory);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "FocusViewModel: shell reveal failed for session {Id}", session.Id);
            SetShellNotLive("The shell could not be started.");
            return;
        }

        // Focus may have moved to another session while the shell was starting.
        if (FocusedSession?.Id != session.Id) return;

        var pty = result.Pty;
        // A result with no PTY, or with a PTY that has already exited, counts as a failure. The
        // manager's Error text is shown, or the default message when that text is blank.
        if (pty is null || !pty.IsRunning)
        {
            SetShellNotLive(result.Error);
            return;
        }

        ShellStatusMessage = string.Empty;
        ShellTerminalView.Attach(pty);
        IsShellLive = true;

        _ = _dispatcher.TryEnqueue(() =>
        {
            try { ShellTerminalView?.Focus(); } catch { /* best-effort */ }
        });
    }

    /// <summary>
    /// Kills the session's shell (if one is running) and spawns a fresh one in
    /// the session's working directory using the current shell command.
    /// </summary>
    [RelayCommand]
    private async Task ResetShellAsync()
    {
        // Unlike RevealShellAsync, a missing folder here clears IsShellLive without setting
        // ShellStatusMessage, so the previous message stays.
        if (ShellTerminalView is null || _shellSessions is null) return;
        var session = FocusedSession;
        if (session is null)
        {
            IsShellLive = false;
            return;
        }

        var directory = ResolveFocusedDirectory();
        if (directory is null)
        {
            IsShellLive = false;
            return;
        }

        ShellSpawnResult result;
        try
        {
            result = await _shellSessions.ResetAsync(session.Id, ResolveShellCommand(), directory);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "FocusViewModel: shell reset failed for session {Id}", session.Id);
            SetShellNotLive("The shell could not be started.");
            return;
        }

        // Focus may have moved to another session while the shell was restarting.
        if (FocusedSession?.Id != session.Id) return;

        var pty = result.Pty;
        if (pty is null || !pty.IsRunning)
        {
            SetShellNotLive(result.Error);
            return;
        }

        ShellStatusMessage = string.Empty;
        // Routing is cleared again after a reset so the new PTY never picks up session routing,
        // matching RevealShellAsync.
        ShellTerminalView.SetContextRouting(session.Id, contextRouter: null);
        ShellTerminalView.Attach(pty);
        IsShellLive = true;

        _ = _dispatcher.TryEnqueue(() =>
        {
            try { ShellTerminalView?.Focus(); } catch { /* best-effort */ }
        });
    }

    private void SetShellNotLive(string? reason)
    {
        ShellStatusMessage = string.IsNullOrWhiteSpace(reason)
            ? "The shell has exited or could not start."
            : reason;
        IsShellLive = false;
    }

    public void NotifySessionRemoved(Guid sessionId)
    {
        ShellTerminalView?.RemoveSession(sessionId);
        // The returned task is not awaited, so removal runs in the background and its failures are
        // not observed here.
        _shellSessions?.RemoveAsync(sessionId);
    }

    /// <summary>
    /// Detach the terminal from its current PTY. Called when the user navigates
    /// back to the board.
    /// </summary>
    public void Exit()
    {
        // Drop the per-session context routing so an image paste while no
        // session is focused doesn't accidentally target the last one.
        TerminalView.SetContextRouting(Guid.Empty, contextRouter: null);
        TerminalView.Detach();
        if (ShellTerminalView is not null)
        {
            ShellTerminalView.SetContextRouting(Guid.Empty, contextRouter: null);
            ShellTerminalView.Detach();
        }
        // Clearing FocusedSession means the next EnterAsync skips the detach branch, because the
        // views were already detached here.
        FocusedSession = null;
        FocusedName = string.Empty;
        FocusedAccentColor = null;
        IsTerminalLive = false;
        IsShellLive = false;
    }

    [RelayCommand]
    private void Back()
    {
        Exit();
        _requestCloseFocus();
    }

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private async Task RestartAsync()
    {
        // IsRestarting notifies RestartCommand through NotifyCanExecuteChangedFor, which disables
        // the command while a restart runs.
        IsRestarting = true;
        try
        {
            await _restartFocused();
        }
        finally
        {
            // Resetting the flag through the dispatcher keeps the property change on the UI thread
            // even if the awaited restart resumed elsewhere. The result of TryEnqueue is ignored,
            // so if the enqueue fails the flag stays true.
            _dispatcher.TryEnqueue(() => IsRestarting = false);
        }
    }

    private bool CanRestart() => !IsRestarting;

    [RelayCommand]
    private void OpenInExplorer()
    {
        var directory = ResolveFocusedDirectory();
        if (directory is null) return;

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{directory}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "FocusViewModel: failed to open Explorer at {Dir}", directory);
        }
    }

    [RelayCommand]
    private void OpenInShell()
    {
        var directory = ResolveFocusedDirectory();
        if (directory is null) return;

        var command = ResolveShellCommand();

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = command,
                WorkingDirectory = directory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "FocusViewModel: failed to open shell '{Shell}' at {Dir}", command, directory);
        }
    }

    private string ResolveShellCommand()
    {
        var command = _shellCommandProvider?.Invoke();
        // A blank or whitespace-only command, or no provider at all, falls back to powershell.exe;
        // any other value is trimmed.
        return !string.IsNullOrWhiteSpace(command) ? command.Trim() : "powershell.exe";
    }

    private string? ResolveFocusedDirectory()
    {
        var dir = FocusedSession?.WorkingDirectory;
        // The folder is checked again on every call, so a folder deleted after focus is reported
        // as null instead of being passed to a process or spawn.
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            _logger.Warning("FocusViewModel: no valid working directory to open ({Dir})", dir ?? "(null)");
            return null;
        }
        return dir;
    }

    public Task DeleteByIdAsync(Guid sessionId, XamlRoot? xamlRoot)
    {
        return _deleteFocused is null
            ? Task.CompletedTask
            : _deleteFocused(sessionId, xamlRoot!);
    }

    public void Dispose()
    {
        // Dispose is idempotent: the flag ensures each view is disposed at most once.
        if (_disposed) return;
        _disposed = true;
        TerminalView.Dispose();
        ShellTerminalView?.Dispose();
    }
}
