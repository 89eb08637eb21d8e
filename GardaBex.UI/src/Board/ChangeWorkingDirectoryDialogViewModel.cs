using System.Collections.ObjectModel;
using GardaBex.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace GardaBex.UI.Board;

/// <summary>
/// State for the Change Working Directory dialog. Holds the path
/// the user has chosen (via the Browse button or by clicking a recent row)
/// plus the recent-directories list. The XAML binds <see cref="SelectedPath"/>
/// to the read-only path box and the recents list to a ListView; both Browse
/// and recent-row clicks funnel through here so the host dialog just watches
/// <see cref="SelectedPath"/> after the close button fires.
/// </summary>
/// <remarks>
/// The recents list and Browse both write to <see cref="IRecentDirectoriesStore"/>.
/// We load the list via <see cref="LoadRecentsAsync"/> and refresh after every
/// Browse or recent-row selection.
///
/// <para>Pass an <see cref="IDispatcher"/> so worker-thread
/// callbacks (e.g. the recents-store I/O continuation) marshal back to the
/// UI thread before touching the observable collection.</para>
/// </remarks>
public sealed partial class ChangeWorkingDirectoryDialogViewModel : ObservableObject
{
    private readonly IRecentDirectoriesStore? _recentsStore;
    private readonly Func<Task<string?>> _browseFolderAsync;
    private readonly Func<string, bool> _directoryExists;
    private readonly ILogger _logger;
    private readonly IDispatcher? _dispatcher;
    private readonly string _currentDirectory;

    /// <summary>
    /// Currently selected target directory. Empty until the user picks one
    /// via Browse or a recent row. Property-changed fires on every change
    /// so the dialog's primary button <see cref="CanSwitch"/> can re-evaluate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSwitch))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    private string _selectedPath = string.Empty;

    /// <summary>
    /// Recent directories as returned by the store. Bound to the dialog's
    /// ListView. Empty when no recents exist.
    /// </summary>
    public ObservableCollection<RecentDirectoryRow> Recents { get; } = new();

    /// <summary>
    /// True when the primary button should enable. Three conditions join: a
    /// non-empty <see cref="SelectedPath"/>, that path passes the directory
    /// existence check, and the path differs from the session's
    /// current working directory (clicking the same directory re-seeds nothing
    /// and would be a no-op).
    /// </summary>
    public bool CanSwitch
    {
        get
        {
            // Block the primary button while the selected path is
            // non-existent (e.g. a removable drive pulled between selection
            // and OK-click).
            var path = SelectedPath.Trim();
            if (string.IsNullOrEmpty(path)) { return false; }
            if (!_directoryExists(path)) { return false; }
            // Both sides are normalized, so "C:\repo" and "c:\repo\" count as the same folder and
            // the button stays disabled. The comparison ignores case.
            if (string.Equals(NormalizePath(path), NormalizePath(_currentDirectory), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Human-readable hint shown beneath the path box when the user has picked
    /// a directory the primary button can't accept. Empty when valid (or when
    /// nothing has been picked yet).
    /// </summary>
    public string ValidationMessage
    {
        get
        {
            var path = SelectedPath.Trim();
            if (string.IsNullOrEmpty(path)) { return string.Empty; }
            if (!_directoryExists(path)) { return "Directory does not exist."; }
            if (string.Equals(NormalizePath(path), NormalizePath(_currentDirectory), StringComparison.OrdinalIgnoreCase))
            {
                return "Already the session's working directory.";
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Constructs the dialog VM. <paramref name="currentDirectory"/> is the
    /// session's working directory at the moment of opening; the dialog rejects
    /// it as a no-op. <paramref name="browseFolderAsync"/> is the folder
    /// picker invoker.
    /// <paramref name="recentsStore"/> may be null when the persistence root
    /// is unavailable; in that case Recents stays empty and Browse still works.
    /// <paramref name="dispatcher"/> is required in production so concurrent
    /// updates (Browse, recent-click) marshal onto the UI thread before
    /// touching <see cref="SelectedPath"/> and <see cref="Recents"/>. Tests
    /// pass null to get synchronous in-line updates.
    /// </summary>
    public ChangeWorkingDirectoryDialogViewModel(
        string currentDirectory,
        Func<Task<string?>> browseFolderAsync,
        IRecentDirectoriesStore? recentsStore,
        ILogger logger,
        IDispatcher? dispatcher = null,
        Func<string, bool>? directoryExists = null)
    {
        ArgumentNullException.ThrowIfNull(currentDirectory);
        ArgumentNullException.ThrowIfNull(browseFolderAsync);
        ArgumentNullException.ThrowIfNull(logger);

        _currentDirectory = currentDirectory;
        _browseFolderAsync = browseFolderAsync;
        _recentsStore = recentsStore;
        _logger = logger;
        _dispatcher = dispatcher;
        // Tests can inject the existence check. Otherwise it queries the real file system on every
        // CanSwitch and ValidationMessage read.
        _directoryExists = directoryExists ?? Directory.Exists;
    }

    /// <summary>
    /// Loads the recents list from <see cref="IRecentDirectoriesStore"/> and
    /// replaces the bound collection. Marshaled to the dispatcher so the
    /// ObservableCollection clear+add doesn't race WinUI property readers.
    /// Returns when the store read completes; safe to call multiple times.
    /// </summary>
    public async Task LoadRecentsAsync(CancellationToken ct = default)
    {
        // With no store, Recents stays empty and loading is a no-op.
        if (_recentsStore is null) { return; }

        try
        {
            // ConfigureAwait(false) may resume on a worker thread, so the collection is only
            // touched inside RunOnUiAsync below.
            var loaded = await _recentsStore.LoadAsync(ct).ConfigureAwait(false);
            await RunOnUiAsync(() =>
            {
                // Clear then re-add replaces the whole list, so calling this repeatedly never
                // duplicates rows.
                Recents.Clear();
                foreach (var entry in loaded.EntriesOrEmpty)
                {
                    Recents.Add(new RecentDirectoryRow(entry.Path, entry.LastUsedUtc));
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed load is logged and swallowed. The dialog stays usable with whatever Recents
            // held before.
            _logger.Error(ex, "ChangeWorkingDirectoryDialogViewModel: failed to load recents");
        }
    }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        var picked = await _browseFolderAsync().ConfigureAwait(false);
        // A null or empty result means the picker was cancelled. Nothing is selected or recorded.
        if (string.IsNullOrEmpty(picked)) { return; }

        // SelectedPath is set before recording, so the path box updates even if the store write
        // below fails.
        await RunOnUiAsync(() => SelectedPath = picked).ConfigureAwait(false);

        if (_recentsStore is not null)
        {
            try
            {
                await _recentsStore.RecordSelectionAsync(picked).ConfigureAwait(false);
                // Reload after recording so the list shows the store's new order and last-used
                // time.
                await LoadRecentsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ChangeWorkingDirectoryDialogViewModel: failed to record recent selection");
            }
        }
    }

    /// <summary>
    /// Recent-row click handler — selects the row's path as
    /// <see cref="SelectedPath"/>, records it with the store and reloads the
    /// recents list. The row binding is a custom UI VM holding the path
    /// and last-used timestamp.
    /// </summary>
    public async Task SelectRecentAsync(RecentDirectoryRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // The selection is applied first, and stays applied when there is no store or recording
        // throws.
        await RunOnUiAsync(() => SelectedPath = row.Path).ConfigureAwait(false);

        if (_recentsStore is null) { return; }
        try
        {
            await _recentsStore.RecordSelectionAsync(row.Path).ConfigureAwait(false);
            await LoadRecentsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "ChangeWorkingDirectoryDialogViewModel: failed to record recent click");
        }
    }

    /// <summary>
    /// Records the selected path as a recent on commit. Called by the host
    /// after the user hits OK.
    /// </summary>
    public async Task RecordCommitAsync()
    {
        if (_recentsStore is null) { return; }
        // The trimmed value is recorded, matching what CanSwitch validated.
        var path = SelectedPath.Trim();
        if (string.IsNullOrEmpty(path)) { return; }
        try
        {
            await _recentsStore.RecordSelectionAsync(path).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "ChangeWorkingDirectoryDialogViewModel: failed to record committed selection");
        }
    }

    /// <summary>
    /// Runs the action and completes once it has run on the UI thread. Exceptions from the action
    /// reach the awaiting caller.
    /// </summary>
    private Task RunOnUiAsync(Action action)
    {
        // Null dispatcher or already on the UI thread runs synchronously;
        // otherwise enqueue + await.
        if (_dispatcher is null || _dispatcher.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the
        // dispatcher callback, so it does not run inline on the UI thread inside SetResult.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.TryEnqueue(() =>
        {
            try
            {
                action();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    private static string NormalizePath(string path)
    {
        // Empty input maps to empty, which only equals another empty normalized path.
        if (string.IsNullOrEmpty(path)) { return string.Empty; }
        // GetFullPath resolves relative segments and trailing separators are
        // trimmed so "C:\foo" and "c:\foo\" compare equal. Falls back to the
        // raw value if the path can't be normalized (e.g. invalid characters).
        try
        {
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch
        {
            // If GetFullPath throws, the raw text is compared after trimming separators only, so
            // relative forms are not resolved.
            return path.TrimEnd('\\', '/');
        }
    }
}
