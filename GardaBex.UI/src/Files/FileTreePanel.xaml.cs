/*
 * Shows a folder as a tree that loads on demand and offers a debounced file search, and turns
 * double-taps in either view into "@relative/path" mention strings passed to MentionActivated.
 * SetRoot stores the session folder as the base for mentions and looks for an enclosing git
 * repository. It then resets the rescope toggle, rebuilds the tree and closes any search. The
 * rescope button switches the displayed root between the session folder and the repository root,
 * while mentions stay relative to the session folder. Searches share _searchCts: each keystroke
 * cancels the previous search, and only the newest one writes results on the UI thread.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Files;

public sealed partial class FileTreePanel : UserControl
{
    /// <summary>
    /// Upper bound passed to Filter for how many matches are shown.
    /// </summary>
    private const int ResultCap = 200;
    /// <summary>
    /// A keystroke within this window cancels the pending delay, so only the last query of a burst
    /// runs a search.
    /// </summary>
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(180);

    /// <summary>
    /// Mentions are always made relative to this path, even while the tree shows the repository
    /// root.
    /// </summary>
    private string? _mentionBase;
    /// <summary>
    /// Root currently shown by the tree and used by searches; either _mentionBase or _gitRoot.
    /// </summary>
    private string? _displayRoot;
    private string? _gitRoot;
    private bool _scopedToGitRoot;
    private WorkspaceFileSearch? _search;
    /// <summary>
    /// Source of the newest search; a callback compares against this reference to learn whether it
    /// is still current.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    public Action<string>? MentionActivated { get; set; }

    public ObservableCollection<FileTreeItem> RootItems { get; } = new();

    public ObservableCollection<WorkspaceFile> ResultItems { get; } = new();

    public FileTreePanel()
    {
        InitializeComponent();
    }

    public void AttachSearch(WorkspaceFileSearch search)
    {
        _search = search;
    }

    public void SetRoot(string? rootPath)
    {
        _mentionBase = rootPath;

        // Null when the root is empty or no ancestor holds .git.
        _gitRoot = string.IsNullOrEmpty(rootPath) ? null : FindGitRoot(rootPath);
        _scopedToGitRoot = false;
        UpdateRescopeButton();

        ApplyRoot(rootPath);
        _search?.Invalidate();
        // Clearing the text raises TextChanged, whose empty-query branch cancels the search and
        // hides results; only an already empty box needs ShowResults called directly.
        if (!string.IsNullOrEmpty(SearchBox.Text))
            SearchBox.Text = string.Empty;
        else
            ShowResults(false);
    }

    private void ApplyRoot(string? root)
    {
        _displayRoot = root;
        // Cleared before the checks, so a missing or empty root leaves an empty tree.
        RootItems.Clear();
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        {
            RootLabel.Text = string.Empty;
            return;
        }

        // Trailing separators are trimmed first; otherwise "C:\src\app\" would yield an empty
        // label instead of "app".
        RootLabel.Text = Path.GetFileName(root.TrimEnd('\\', '/'));
        foreach (var item in Enumerate(root))
            RootItems.Add(item);
    }

    private void OnRescopeClick(object sender, RoutedEventArgs e)
    {
        if (_gitRoot is null)
            return;
        _scopedToGitRoot = !_scopedToGitRoot;
        // Only the displayed root changes; with session C:\repo\app and repo C:\repo,
        // double-tapping C:\repo\lib\x.cs still yields "@../lib/x.cs".
        ApplyRoot(_scopedToGitRoot ? _gitRoot : _mentionBase);
        UpdateRescopeButton();
    }

    private void UpdateRescopeButton()
    {
        var inRepo = _gitRoot is not null;
        // Disabled when the session folder already is the repository root, because both scopes
        // would show the same tree.
        var canToggle = inRepo && !PathsEqual(_gitRoot, _mentionBase);
        RescopeButton.Visibility = inRepo ? Visibility.Visible : Visibility.Collapsed;
        RescopeButton.IsEnabled = canToggle;
        RescopeButton.Content = _scopedToGitRoot ? "Session dir" : "Repo root";
        ToolTipService.SetToolTip(RescopeButton,
            !canToggle
                ? "The session folder is the repository root"
                : _scopedToGitRoot
                    ? "Back to the session's folder"
                    : "Scope the tree to the repository root");
    }

    /// <summary>
    /// Walks up from <paramref name="start"/> to the first directory holding <c>.git</c>
    /// (a directory in a normal checkout; a file in a worktree — either counts).
    /// </summary>
    private static string? FindGitRoot(string start)
    {
        try
        {
            // The start directory is checked first; the walk ends at the filesystem root, whose
            // Parent is null.
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            {
                var gitPath = Path.Combine(dir.FullName, ".git");
                if (Directory.Exists(gitPath) || File.Exists(gitPath))
                    return dir.FullName;
            }
        }
        catch
        {
            // Unreadable ascending directories simply end the walk.
        }
        return null;
    }

    private static bool PathsEqual(string? a, string? b)
    {
        // Two nulls compare equal; one null never equals a path.
        if (a is null || b is null)
            return a == b;
        try
        {
            // Normalising and trimming lets "C:\repo\" match "c:\repo".
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath can throw on malformed input, so the raw strings are compared instead.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    private void OnExpanding(TreeView sender, TreeViewExpandingEventArgs args)
    {
        // Loaded is set before enumerating so later expansions reuse the children; Clear drops the
        // marker that Enumerate added.
        if (args.Item is not FileTreeItem dir || !dir.IsDirectory || dir.Loaded)
            return;
        dir.Loaded = true;
        dir.Children.Clear();
        foreach (var child in Enumerate(dir.FullPath))
            dir.Children.Add(child);
    }

    private void OnItemDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // Handled is set only when a mention was emitted, so the event keeps routing when no base
        // is set.
        if (sender is FrameworkElement element
            && element.DataContext is FileTreeItem item
            && !item.IsPlaceholder
            && EmitMention(item.FullPath, item.IsDirectory))
            e.Handled = true;
    }

    private bool EmitMention(string fullPath, bool isDirectory)
    {
        if (_mentionBase is null)
            return false;
        // Separators become forward slashes: base C:\ws and file C:\ws\src\a.cs give "@src/a.cs",
        // a folder there gives "@src/".
        var rel = Path.GetRelativePath(_mentionBase, fullPath).Replace('\\', '/');
        var text = isDirectory ? "@" + rel + "/" : "@" + rel;
        MentionActivated?.Invoke(text);
        return true;
    }

    private async void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        var query = (SearchBox.Text ?? string.Empty).Trim();
        // Captured before awaiting, so a later root switch does not change the root this search
        // uses.
        var root = _displayRoot;

        if (string.IsNullOrEmpty(query))
        {
            _searchCts?.Cancel();
            ResultItems.Clear();
            SearchBusy.IsActive = false;
            ShowResults(false);
            return;
        }

        ShowResults(true);

        // Cancelling the old source makes its Delay or post-enumeration check throw, ending that
        // search quietly.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        var ct = cts.Token;
        SearchBusy.IsActive = true;

        try
        {
            // The rest runs off the UI thread, which is why every UI update below is posted
            // through DispatcherQueue.
            await Task.Delay(SearchDebounce, ct).ConfigureAwait(false);

            IReadOnlyList<WorkspaceFile> filtered = Array.Empty<WorkspaceFile>();
            if (_search is not null)
            {
                var raw = await _search.EnumerateAsync(root!, ct).ConfigureAwait(false);
                // Enumeration may finish even after cancellation, so the token is checked before
                // filtering.
                ct.ThrowIfCancellationRequested();
                filtered = WorkspaceFileSearch.Filter(raw, query, ResultCap);
            }

            var applied = filtered;
            DispatcherQueue.TryEnqueue(() =>
            {
                // A newer query may have replaced _searchCts after this callback was queued; its
                // results are then dropped.
                if (!ReferenceEquals(_searchCts, cts) || ct.IsCancellationRequested)
                    return;

                ResultItems.Clear();
                foreach (var file in applied)
                    ResultItems.Add(file);

                NoResultsLabel.Visibility = applied.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                SearchBusy.IsActive = false;
            });
        }
        catch (OperationCanceledException)
        {
            // Superseded by another query or the tree root switching — nothing to update.
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "FileTreePanel: file search failed for query '{Query}'", query);
            DispatcherQueue.TryEnqueue(() =>
            {
                // A newer search that is still running keeps the busy indicator on.
                if (ReferenceEquals(_searchCts, cts))
                    SearchBusy.IsActive = false;
            });
        }
    }

    private void ShowResults(bool showResults)
    {
        // The tree and the results list are never visible together.
        Results.Visibility = showResults ? Visibility.Visible : Visibility.Collapsed;
        Tree.Visibility = showResults ? Visibility.Collapsed : Visibility.Visible;
        /* The empty-index label belongs to the search surface too; the tree must
           not inherit it the moment a search closes. */
        if (!showResults)
            NoResultsLabel.Visibility = Visibility.Collapsed;
    }

    private void OnResultDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // Search results are files, so the mention never gets a trailing slash.
        if (Results.SelectedItem is WorkspaceFile file && EmitMention(file.FullPath, false))
            e.Handled = true;
    }

    private static List<FileTreeItem> Enumerate(string dir)
    {
        string[] entries;
        try
        {
            entries = Directory.GetFileSystemEntries(dir);
        }
        catch
        {
            // An unreadable folder expands to no children instead of throwing.
            return new List<FileTreeItem>(); // access denied, path races with deletion
        }

        var folders = new List<FileTreeItem>();
        var files = new List<FileTreeItem>();
        foreach (var entry in entries)
        {
            var name = Path.GetFileName(entry);
            bool isDir;
            try
            {
                isDir = (File.GetAttributes(entry) & FileAttributes.Directory) != 0;
            }
            catch
            {
                // Entries whose attributes cannot be read are left out.
                continue;
            }
            // The internal git directory is not workspace content; git subdirectories (refs,
            // hooks, modules) ride along as hidden tree noise.
            if (isDir && string.Equals(name, ".git", StringComparison.OrdinalIgnoreCase))
                continue;

            var item = new FileTreeItem { Name = name, FullPath = entry, IsDirectory = isDir };
            if (isDir)
                item.Children.Add(new FileTreeItem { Name = string.Empty, FullPath = string.Empty, IsDirectory = false }); // lazy-load marker
            (isDir ? folders : files).Add(item);
        }

        // Folders come before files, each group ordered by name ignoring case.
        folders.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        files.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        folders.AddRange(files);
        return folders;
    }
}
