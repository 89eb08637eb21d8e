using GardaBex.Core;
using GardaBex.UI.ChangeView;
using GardaBex.UI.Converters;
using GardaBex.UI.Files;
using GardaBex.UI.Theming;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Serilog;
using System.ComponentModel;
using System.Globalization;
using Windows.System;

namespace GardaBex.UI.Focus;

/// <summary>
/// Chrome around the focused session: the header strip (back / tabs / name),
/// the toggleable side pane (file tree or saved shell commands), the Changes
/// and Shell tabs, and the stopped-state overlay.
/// </summary>
public sealed partial class FocusSurface : UserControl
{
    /// <summary>
    /// Remembers the selected tab index per session, so switching sessions
    /// restores the tab that was last shown for each.
    /// </summary>
    private readonly Dictionary<Guid, int> _tabBySession = new();
    private FocusViewModel? _viewModel;
    private ChangesPanel? _changesPanel;
    private bool _shellHosted;

    private const double SplitterWidth = 6;
    private double _fileTreeWidth = 280;
    private bool _fileTreeOpen;
    private double _shellPaneWidth = 280;
    private bool _shellPaneOpen;
    private bool _splitterDragging;
    private bool _dragTargetShell;
    private double _dragStartX;
    private double _dragStartWidth;

    public FocusSurface()
    {
        InitializeComponent();
        BoardButton.Click += (_, _) => _viewModel?.BackCommand.Execute(null);
        OpenExplorerButton.Click += (_, _) => _viewModel?.OpenInExplorerCommand.Execute(null);
        OpenShellButton.Click += (_, _) => _viewModel?.OpenInShellCommand.Execute(null);
        ShellResetButton.Click += (_, _) => _viewModel?.ResetShellCommand.Execute(null);
        ShellEmptyResetButton.Click += (_, _) => _viewModel?.ResetShellCommand.Execute(null);
        FileTreeToggleButton.Click += (_, _) => TogglePane();
        DeleteButton.Click += OnDeleteClickAsync;
        // The mention is followed by a trailing space so typing can continue straight after it in
        // the terminal.
        FileTree.MentionActivated = mention => _viewModel?.InsertIntoTerminalAsync(mention + " ");
        FileTreeSplitter.PointerPressed += OnSplitterPressed;
        FileTreeSplitter.PointerMoved += OnSplitterMoved;
        FileTreeSplitter.PointerReleased += OnSplitterReleased;

        // Ctrl+B toggles the side pane (file tree, or the shell tab's saved
        // commands when that tab is active); scoped to this control's tree.
        var toggleAccelerator = new KeyboardAccelerator { Key = VirtualKey.B, Modifiers = VirtualKeyModifiers.Control };
        // The key is marked handled so Ctrl+B is not passed on to other handlers.
        toggleAccelerator.Invoked += (_, args) => { TogglePane(); args.Handled = true; };
        KeyboardAccelerators.Add(toggleAccelerator);
        // The accelerator is hidden so Ctrl+B does not show up in tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    /// <summary>Wires the (background-loaded) view-model to this overlay.</summary>
    public void Initialize(FocusViewModel viewModel)
    {
        _viewModel = viewModel;
        TerminalPresenter.Content = viewModel.TerminalView;
        RestartButton.Command = viewModel.RestartCommand;
        ShellCommands.Initialize(viewModel);
        FileTree.AttachSearch(viewModel.WorkspaceFiles);
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Re-tints the header strip when the app theme flips.
        ActualThemeChanged += OnActualThemeChanged;
        // These are run once at wiring time because PropertyChanged only reports later changes.
        UpdateChrome();
        UpdateRestartProgress();
        ApplyHeaderStripBackground();
        UpdateAccentIcon();

        // Without a changes feature on the view-model the Changes tab stays
        // hidden.
        if (viewModel.Changes is null)
        {
            ChangesTab.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Tab index 0 is the Terminal tab.
            viewModel.Changes.SwitchToTerminalRequested = () =>
            {
                // Only the index is changed when it differs, so a request made while already on
                // the Terminal tab raises no extra SelectionChanged.
                if (MainTabView.SelectedIndex != 0) MainTabView.SelectedIndex = 0;
            };
        }
    }

    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        EnsureChangesActivated();
        EnsureShellActivated();
        var session = _viewModel?.FocusedSession;
        if (session is not null)
        {
            // The selected tab is recorded under the session that is focused when the selection
            // changes.
            _tabBySession[session.Id] = MainTabView.SelectedIndex;
        }

        UpdateContentVisibility();
    }

    /// <summary>
    /// Builds the Changes panel and fetches once, the first time the tab is
    /// shown -- the watcher/debounce machinery is not worth running for sessions
    /// never opened, and a git call per session switch is not either.
    /// </summary>
    private void EnsureChangesActivated()
    {
        if (!ReferenceEquals(MainTabView.SelectedItem, ChangesTab)) return;
        var changes = _viewModel?.Changes;
        if (changes is null) return;
        if (_changesPanel is null)
        {
            _changesPanel = new ChangesPanel();
            _changesPanel.Initialize(changes, Log.Logger);
            ChangesHost.Children.Add(_changesPanel);
        }

        var session = _viewModel!.FocusedSession;
        if (session is not null)
        {
            // The fetch runs on every activation, meaning each time the tab is shown or the
            // session changes while it is shown. The panel itself is built once.
            _ = changes.ActivateAsync(session);
        }
    }

    /// <summary>
    /// Adopts the Focus-level shell view into the Shell tab's persistent
    /// presenter the first time the tab is shown.
    /// </summary>
    private void EnsureShellActivated()
    {
        if (!ReferenceEquals(MainTabView.SelectedItem, ShellTab)) return;
        if (_viewModel is null) return;
        if (!_shellHosted)
        {
            // The shell view is adopted once, and later visits only reveal it. Its visibility is
            // driven by UpdateShellVisibility.
            ShellTerminalPresenter.Content = _viewModel.EnsureShellView();
            _shellHosted = true;
        }

        _ = _viewModel.RevealShellAsync();
    }

    private void OnActualThemeChanged(FrameworkElement sender, object args)
        => ApplyHeaderStripBackground();

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change in liveness affects both the content visibility and the header tint, so both
        // are refreshed.
        if (e.PropertyName == nameof(FocusViewModel.FocusedName) ||
            e.PropertyName == nameof(FocusViewModel.IsTerminalLive))
        {
            UpdateChrome();
            ApplyHeaderStripBackground();
        }
        else if (e.PropertyName == nameof(FocusViewModel.IsRestarting))
        {
            UpdateRestartProgress();
        }
        else if (e.PropertyName == nameof(FocusViewModel.EffectiveTerminalBackground))
        {
            ApplyHeaderStripBackground();
        }
        else if (e.PropertyName == nameof(FocusViewModel.FocusedAccentColor))
        {
            UpdateAccentIcon();
        }
        else if (e.PropertyName == nameof(FocusViewModel.IsShellLive) ||
                 e.PropertyName == nameof(FocusViewModel.ShellStatusMessage))
        {
            UpdateShellVisibility();
        }
        else if (e.PropertyName == nameof(FocusViewModel.FocusedSession))
        {
            RestoreTabForFocusedSession();
        }
    }

    /// <summary>
    /// Re-reads the focused session's remembered tab, so every session switch
    /// shows the tab last used for that session instead of leaving the
    /// previous session's tab on top of the new one.
    /// </summary>
    private void RestoreTabForFocusedSession()
    {
        var session = _viewModel?.FocusedSession;
        if (session is null) return;

        // A file tree that is already open is pointed at the new session's working directory. A
        // closed tree is rerooted when it is next opened.
        if (_fileTreeOpen)
        {
            RerootFileTree();
        }

        // A session with no remembered tab opens on the Terminal tab, index 0.
        var target = _tabBySession.TryGetValue(session.Id, out var index) ? index : 0;
        if (MainTabView.SelectedIndex != target)
        {
            MainTabView.SelectedIndex = target;
            // Changing SelectedIndex raises OnTabSelectionChanged, which activates the tab and
            // records it. Returning here avoids doing that work twice.
            return;
        }

        // When the tab index is unchanged no SelectionChanged fires, so the new session's Changes
        // and Shell activation has to be triggered here.
        EnsureChangesActivated();
        EnsureShellActivated();
        UpdateContentVisibility();
    }

    /// <summary>
    /// Shows the accent glyph colored with the session's accent when one is
    /// set, and hides it otherwise.
    /// </summary>
    private void UpdateAccentIcon()
    {
        var brush = HexToBrushConverter.TryGetBrush(_viewModel?.FocusedAccentColor);
        if (brush is not null)
        {
            AccentIcon.Foreground = brush;
            AccentIcon.Visibility = Visibility.Visible;
        }
        else
        {
            AccentIcon.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplyHeaderStripBackground()
    {
        Brush background;
        if (!(_viewModel?.IsTerminalLive ?? false))
        {
            // A stopped terminal paints the header with the overlay's own background, so the
            // header and the overlay look like one surface.
            background = StoppedOverlay.Background
                        ?? ThemedResources.FindBrush(this, "StoppedOverlayBackgroundBrush");
        }
        else if (TryParseHex(_viewModel?.EffectiveTerminalBackground ?? string.Empty) is { } color)
        {
            background = new SolidColorBrush(color);
        }
        else
        {
            background = ThemedResources.FindBrush(this, "FocusChromeBackgroundBrush");
        }

        // FocusRoot underlays the splitter/file-tree column so the open pane's
        // gap bar picks up the same chrome background the header does.
        HeaderStrip.Background = background;
        FocusRoot.Background = background;
    }

    private static Windows.UI.Color? TryParseHex(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var input = raw.Trim();
        if (input.StartsWith('#')) input = input[1..];
        // Alpha is not read, so eight-digit values are rejected, as are three-digit ones. Example:
        // "#1E1E1E" gives opaque (30, 30, 30).
        if (input.Length != 6) return null;
        if (!byte.TryParse(input.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)) return null;
        if (!byte.TryParse(input.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)) return null;
        if (!byte.TryParse(input.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) return null;
        return Windows.UI.Color.FromArgb(0xFF, r, g, b);
    }

    private void UpdateChrome()
    {
        SessionNameBlock.Text = _viewModel?.FocusedName ?? string.Empty;
        UpdateContentVisibility();
    }

    private void UpdateContentVisibility()
    {
        var live = _viewModel?.IsTerminalLive ?? false;
        var onChanges = ReferenceEquals(MainTabView.SelectedItem, ChangesTab);
        var onShell = ReferenceEquals(MainTabView.SelectedItem, ShellTab);
        // The terminal shows only while it is live and no other tab is selected. Otherwise the
        // stopped overlay takes its place.
        TerminalPresenter.Visibility = live && !onChanges && !onShell ? Visibility.Visible : Visibility.Collapsed;
        ChangesHost.Visibility = onChanges ? Visibility.Visible : Visibility.Collapsed;
        ShellHost.Visibility = onShell ? Visibility.Visible : Visibility.Collapsed;

        // Same explanation on every non-terminal tab -- a dead terminal's
        // message says nothing about Changes or the shell.
        StoppedOverlay.Visibility = !live && !onChanges && !onShell ? Visibility.Visible : Visibility.Collapsed;

        // The file tree applies on the Terminal tab only, and the saved-commands pane applies only
        // on the Shell tab. The Changes tab never shows a side pane.
        var paneApplies = (_fileTreeOpen && !onChanges && !onShell) || (_shellPaneOpen && onShell);
        // Each pane keeps its own width, so resizing one never changes the other.
        var paneWidth = onShell ? _shellPaneWidth : _fileTreeWidth;
        FileTreeColumn.Width = new GridLength(paneApplies ? paneWidth : 0);
        FileTreeSplitterColumn.Width = new GridLength(paneApplies ? SplitterWidth : 0);
        FileTreeSplitter.Visibility = paneApplies ? Visibility.Visible : Visibility.Collapsed;
        FileTree.Visibility = (_fileTreeOpen && !onChanges && !onShell) ? Visibility.Visible : Visibility.Collapsed;
        ShellCommands.Visibility = (_shellPaneOpen && onShell) ? Visibility.Visible : Visibility.Collapsed;

        // One toggle for both panes; it has nothing to toggle on the Changes tab.
        var paneOpen = onShell ? _shellPaneOpen : _fileTreeOpen;
        FileTreeToggleButton.Visibility = onChanges ? Visibility.Collapsed : Visibility.Visible;
        // The arrow points the way the pane will move, so "»" means hide an open pane and "«"
        // means show a closed one.
        FileTreeToggleButton.Content = (paneOpen ? '»' : '«').ToString();
        var paneName = onShell ? "saved commands" : "file tree";
        ToolTipService.SetToolTip(FileTreeToggleButton, (paneOpen ? "Hide " : "Show ") + paneName);

        UpdateShellVisibility();
    }

    /// <summary>
    /// The inline shell: its canvas only becomes visible once the shell
    /// terminal is live -- every dead/boot-failed outcome falls through to the
    /// empty-state copy, which adds nothing when the canvas is up.
    /// </summary>
    private void UpdateShellVisibility()
    {
        var onShell = ReferenceEquals(MainTabView.SelectedItem, ShellTab);
        var live = _viewModel?.IsShellLive ?? false;
        ShellTerminalPresenter.Visibility = onShell && live ? Visibility.Visible : Visibility.Collapsed;
        ShellEmptyOverlay.Visibility = onShell && !live ? Visibility.Visible : Visibility.Collapsed;
        var reason = _viewModel?.ShellStatusMessage ?? string.Empty;
        // An empty or whitespace status message falls back to a generic reason.
        ShellEmptyReason.Text = string.IsNullOrWhiteSpace(reason)
            ? "The shell has exited or could not start."
            : reason;
    }

    /// <summary>
    /// The single open/closed state for both panes: the shell tab's slot holds
    /// the saved-command pane, every other tab keeps the file tree's.
    /// </summary>
    private void TogglePane()
    {
        if (ReferenceEquals(MainTabView.SelectedItem, ShellTab))
        {
            // The shell pane shows saved commands rather than files, so it needs no reroot.
            _shellPaneOpen = !_shellPaneOpen;
        }
        else
        {
            _fileTreeOpen = !_fileTreeOpen;
            if (_fileTreeOpen)
            {
                RerootFileTree();
            }
        }

        UpdateContentVisibility();
    }

    private void RerootFileTree()
    {
        // A null working directory is passed through to SetRoot as it is.
        FileTree.SetRoot(_viewModel?.FocusedSession?.WorkingDirectory);
    }

    private void OnSplitterPressed(object sender, PointerRoutedEventArgs e)
    {
        _splitterDragging = true;
        // The pane being resized is fixed at press time, so a tab switch during the drag cannot
        // move the width into the other pane's slot.
        _dragTargetShell = ReferenceEquals(MainTabView.SelectedItem, ShellTab);
        _dragStartX = e.GetCurrentPoint(this).Position.X;
        _dragStartWidth = _dragTargetShell ? _shellPaneWidth : _fileTreeWidth;
        // Capturing the pointer keeps move and release events arriving once the cursor leaves the
        // narrow splitter strip.
        FileTreeSplitter.CapturePointer(e.Pointer);
    }

    private void OnSplitterMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_splitterDragging) return;
        var currentX = e.GetCurrentPoint(this).Position.X;
        var delta = _dragStartX - currentX;
        // Dragging left widens the pane because it sits on the right edge, so the delta is start
        // minus current. Example: a 280 px start dragged 50 px left gives 330, and the result is
        // clamped to the 160–700 range.
        var newWidth = Math.Clamp(_dragStartWidth + delta, 160, 700);
        if (_dragTargetShell) _shellPaneWidth = newWidth; else _fileTreeWidth = newWidth;
        // Only the pane column is resized here. The splitter column and the visibility flags keep
        // their values from the last UpdateContentVisibility.
        FileTreeColumn.Width = new GridLength(newWidth);
    }

    private void OnSplitterReleased(object sender, PointerRoutedEventArgs e)
    {
        _splitterDragging = false;
        FileTreeSplitter.ReleasePointerCapture(e.Pointer);
    }

    private void UpdateRestartProgress()
    {
        var restarting = _viewModel?.IsRestarting ?? false;
        RestartProgressPanel.Visibility = restarting ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape behaves like the Back button. This handler only sees keys that reach the control
        // unhandled.
        if (e.Key == VirtualKey.Escape)
        {
            _viewModel?.BackCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// This is async void because it is an event handler, so exceptions are logged here rather than
    /// left to escape to the dispatcher.
    /// </summary>
    private async void OnDeleteClickAsync(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        var sessionId = _viewModel.FocusedSession?.Id;
        // With no focused session there is nothing to delete. A XamlRoot is also needed, and the
        // view-model receives it along with the id.
        if (sessionId is not { } id) return;
        var xamlRoot = XamlRoot;
        if (xamlRoot is null) return;
        try
        {
            await _viewModel.DeleteByIdAsync(id, xamlRoot);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Focus-surface delete failed for session {Id}", id);
        }
    }
}
