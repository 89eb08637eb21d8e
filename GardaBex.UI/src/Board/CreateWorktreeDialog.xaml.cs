using GardaBex.UI.FolderPicker;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Board;

/// <summary>
/// "New worktree…" dialog. The user names the branch and the
/// filesystem path for the new worktree; the dialog suggests a sensible
/// path based on the repo parent and live-validates against on-disk
/// directories. Primary button is disabled while the path collides with
/// an existing directory so the user gets the nudge before submitting.
/// </summary>
public sealed partial class CreateWorktreeDialog : ContentDialog
{
    private readonly string _mainRepoPath;
    private readonly IntPtr _ownerHwnd;
    private bool _pathManuallyEdited;
    private bool _isPrimaryEnabled;
    private string _lastSuggestedPath = string.Empty;

    /// <summary>
    /// The user-typed branch name, trimmed.
    /// </summary>
    public string BranchName => BranchNameBox.Text.Trim();

    /// <summary>
    /// The user-typed (or browse-selected) target path for the new worktree.
    /// </summary>
    public string NewPath => NewPathBox.Text.Trim();

    /// <summary>
    /// Constructs the dialog.
    /// </summary>
    /// <param name="mainRepoPath">Path to the main repository. Used to drive
    /// the path suggestion logic.</param>
    /// <param name="ownerHwnd">HWND of the host window — passed to the
    /// Win32 folder picker so it parents correctly.</param>
    public CreateWorktreeDialog(string mainRepoPath, IntPtr ownerHwnd)
    {
        _mainRepoPath = mainRepoPath;
        _ownerHwnd = ownerHwnd;
        _pathManuallyEdited = false;
        InitializeComponent();
        // Runs the enable check once at startup. Both boxes are empty, so the computed value is
        // false and matches the field's default.
        UpdatePrimaryButton();
    }

    private void OnBranchNameChanged(object sender, TextChangedEventArgs e)
    {
        // The suggestion only drives the path box until the user edits the path or picks one with
        // Browse.
        if (!_pathManuallyEdited)
        {
            // An empty sanitized name clears the path box instead of suggesting a path with no
            // leaf.
            var sanitized = WorktreePathSuggester.SanitizeBranchName(BranchNameBox.Text);
            _lastSuggestedPath = string.IsNullOrEmpty(sanitized)
                ? string.Empty
                : WorktreePathSuggester.Suggest(_mainRepoPath, sanitized);
            NewPathBox.Text = _lastSuggestedPath;
        }
        UpdatePrimaryButton();
    }

    private void OnNewPathChanged(object sender, TextChangedEventArgs e)
    {
        // Any change to the path box other than the suggestion itself marks it as manually edited,
        // so later branch-name keystrokes leave it alone.
        if (NewPathBox.Text != _lastSuggestedPath)
        {
            _pathManuallyEdited = true;
        }
        UpdatePrimaryButton();
    }

    private async void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var startPath = GetStartPathFromNewPath();
        var picker = new Win32FolderPicker();
        var picked = await picker.PickAsync(startPath, _ownerHwnd);
        if (!string.IsNullOrEmpty(picked))
        {
            // Browse-pick wins over the auto-suggestion: mark the path as
            // manually edited so a subsequent BranchName keystroke doesn't
            // overwrite the user's pick.
            NewPathBox.Text = picked;
            // Setting Text above already raised OnNewPathChanged, which re-evaluated the primary
            // button.
            _pathManuallyEdited = true;
        }
    }

    private string? GetStartPathFromNewPath()
    {
        // Browse takes the parent of the existing new-path as its starting
        // location — that way the user lands the folder picker where the
        // current suggestion sits.
        var current = NewPathBox.Text.Trim();
        if (string.IsNullOrEmpty(current)) { return null; }
        try
        {
            // Trailing separators are trimmed first, so "C:\wt\feature\" starts the picker at
            // "C:\wt" rather than inside "feature". For a root path GetDirectoryName returns null,
            // which means no start location.
            return Path.GetDirectoryName(current.TrimEnd('\\', '/'));
        }
        catch
        {
            // Malformed text only loses the start location. Browse still opens.
            return null;
        }
    }

    private void UpdatePrimaryButton()
    {
        var branchValid = !string.IsNullOrWhiteSpace(BranchName);
        var pathNonEmpty = !string.IsNullOrWhiteSpace(NewPath);
        // Directory.Exists is false for empty text, so this check alone would pass an empty path.
        // pathNonEmpty covers that case. Only directories are checked, not files at the same path.
        var pathAvailable = !Directory.Exists(NewPath);
        var enabled = branchValid && pathNonEmpty && pathAvailable;

        // Bindings are refreshed only when the computed state flips, not on every keystroke.
        if (_isPrimaryEnabled != enabled)
        {
            _isPrimaryEnabled = enabled;
            // The XAML binds IsPrimaryButtonEnabled to a plain field with no change notification.
            // Without Bindings.Update the OneWay binding would keep its first value.
            Bindings.Update();
        }
    }
}
