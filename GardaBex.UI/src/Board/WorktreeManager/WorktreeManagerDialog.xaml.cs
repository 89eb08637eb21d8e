using System.ComponentModel;
using GardaBex.Core;
using GardaBex.Core.ChangeView;
using GardaBex.Core.Worktrees;
using GardaBex.Git;
using GardaBex.Persistence;
using GardaBex.UI.ChangeView;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace GardaBex.UI.Board.WorktreeManager;

/// <summary>
/// The Worktree Manager: the repositories with worktrees (from open sessions and manually
/// added folders), per-worktree delete / prune / remove-repo, and a drill-in diff of one
/// worktree's uncommitted changes. Loads the list when it opens.
/// </summary>
/// <remarks>
/// It is the view model's <see cref="IWorktreeManagerInteractions"/>: folder picking goes to
/// the board's browse callback, and confirmations show in an overlay inside the dialog,
/// because WinUI shows only one ContentDialog at a time.
/// </remarks>
public sealed partial class WorktreeManagerDialog : ContentDialog, IWorktreeManagerInteractions
{
    private readonly IGitService _git;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Func<Task<string?>> _browseFolderAsync;

    /// <summary>The question on screen; answered by the overlay buttons, or no when reset.</summary>
    private TaskCompletionSource<bool>? _pendingConfirm;
    /// <summary>Created on the first drill-in and kept for the dialog's lifetime.</summary>
    private WebView2DiffView? _diffView;

    public WorktreeManagerViewModel ViewModel { get; }

    public WorktreeManagerDialog(
        IGitService git,
        RepoDiscoveryService discovery,
        IManuallyAddedReposStore store,
        IDispatcher dispatcher,
        ILogger logger,
        IToastService? toast,
        Func<IReadOnlyList<string>> sessionPathsProvider,
        Func<string, (string? Name, int Count)> sessionLookup,
        Func<Task<string?>> browseFolderAsync)
    {
        _git = git;
        _dispatcher = dispatcher;
        _logger = logger;
        _browseFolderAsync = browseFolderAsync;
        ViewModel = new WorktreeManagerViewModel(
            git, discovery, store, this, dispatcher, logger, sessionPathsProvider, sessionLookup, toast);
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;

        Opened += (_, _) => ViewModel.RefreshCommand.Execute(null);
        Closed += OnClosed;

        InitializeComponent();
    }

    /// <inheritdoc />
    public Task<string?> PickRepoFolderAsync() => _browseFolderAsync();

    /// <inheritdoc />
    public Task<bool> ConfirmLiveSessionBreakAsync(string sessionName, int sessionCount, string worktreePath)
        => ConfirmAsync(
            "Worktree is in use",
            sessionCount == 1
                ? $"Session '{sessionName}' is running in \"{worktreePath}\". Removing the worktree breaks it.\n\nRemove it anyway?"
                : $"Session '{sessionName}' and {sessionCount - 1} more are running in \"{worktreePath}\". Removing the worktree breaks them.\n\nRemove it anyway?",
            "Remove anyway",
            "Keep worktree");

    /// <inheritdoc />
    public Task<bool> ConfirmForceRemovalAsync(string worktreePath)
        => ConfirmAsync(
            "Worktree has uncommitted changes",
            $"The worktree at \"{worktreePath}\" could not be removed because it contains uncommitted or untracked files.\n\n" +
            "Force-remove it? Uncommitted work will be lost.",
            "Force remove",
            "Keep worktree");

    /// <inheritdoc />
    public void ResetConfirmOverlay() => OnUi(() => AnswerConfirm(false));

    /// <summary>
    /// Shows the overlay with <paramref name="title"/> and <paramref name="message"/> and
    /// completes with the user's answer. The view model may ask from a background thread.
    /// </summary>
    private Task<bool> ConfirmAsync(string title, string message, string yesText, string noText)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnUi(() =>
        {
            // A question still open is answered no before the new one replaces it.
            AnswerConfirm(false);
            _pendingConfirm = tcs;
            ConfirmTitleText.Text = title;
            ConfirmMessageText.Text = message;
            ConfirmYesButton.Content = yesText;
            ConfirmNoButton.Content = noText;
            ConfirmOverlay.Visibility = Visibility.Visible;
        });
        return tcs.Task;
    }

    private void AnswerConfirm(bool answer)
    {
        var pending = _pendingConfirm;
        _pendingConfirm = null;
        ConfirmOverlay.Visibility = Visibility.Collapsed;
        pending?.TrySetResult(answer);
    }

    private void OnConfirmYesClick(object sender, RoutedEventArgs e) => AnswerConfirm(true);

    private void OnConfirmNoClick(object sender, RoutedEventArgs e) => AnswerConfirm(false);

    private void OnUi(Action action)
    {
        if (_dispatcher.HasThreadAccess)
        {
            action();
        }
        else
        {
            _dispatcher.TryEnqueue(action);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // DrillInto sets the path before raising IsShowingDiff.
        if (e.PropertyName == nameof(WorktreeManagerViewModel.IsShowingDiff)
            && ViewModel.IsShowingDiff && ViewModel.DiffWorktreePath is { } path)
        {
            _ = ShowDiffAsync(path);
        }
    }

    /// <summary>
    /// Renders the worktree's changes against HEAD, read-only: no comments and no whole-file
    /// expansion, since nothing here keeps a comment basket or serves full files.
    /// </summary>
    private async Task ShowDiffAsync(string worktreePath)
    {
        if (_diffView is null)
        {
            _diffView = new WebView2DiffView(_logger) { WholeFileExpansionEnabled = false };
            DiffHost.Children.Add(_diffView);
        }

        try
        {
            var model = await _git.GetWorkingTreeDiffAsync(worktreePath);
            // The user may have gone back, or into another worktree, while git ran.
            if (ViewModel.DiffWorktreePath != worktreePath)
            {
                return;
            }
            _diffView.Render(model, Array.Empty<CommentBasketEntry>(), Array.Empty<string>(), Array.Empty<string>());
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "WorktreeManager: loading the diff for {Path} failed", worktreePath);
        }
    }

    private void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
    {
        // A delete waiting on a confirmation gets "no" instead of hanging.
        AnswerConfirm(false);
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _diffView?.Dispose();
        _diffView = null;
    }
}
