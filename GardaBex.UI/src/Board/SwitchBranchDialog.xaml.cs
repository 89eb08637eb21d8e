using System;
using GardaBex.Core;
using GardaBex.Git;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Serilog;

namespace GardaBex.UI.Board;

/// <summary>Modal Switch branch dialog. Wires the ViewModel to the XAML
/// surface, focuses the search box on open, honors double-tap / Enter to select,
/// and blocks dismissal when the selection can't be committed.</summary>
public sealed partial class SwitchBranchDialog : ContentDialog
{
    public SwitchBranchDialogViewModel ViewModel { get; }

    /// <summary>The friendly label for the "last fetched" header. Empty when the
    /// row should be hidden (XAML binds visibility off non-empty).</summary>
    public string LastFetchedDisplay =>
        ViewModel.LastFetchedAt is { } when ? "last fetched " + FormatRelative(when) + " ago" : string.Empty;

    /// <summary>Tooltip for the pull button — explains what the button would do.
    /// Shown regardless of enabled state, so a hover hint explains why the button
    /// is greyed out when there's no upstream.</summary>
    public string PullTooltip => ViewModel.CanPull
        ? "git pull --ff-only"
        : "No upstream configured for the current branch";

    /// <summary>Name of the branch the user has currently highlighted. Read by the
    /// host dialog on successful dismissal to decide whether a switch is needed.</summary>
    public string? SelectedBranchName => ViewModel.SelectedBranchName;

    public SwitchBranchDialog(
        IGitService git,
        string workingDirectory,
        string currentBranch,
        IToastService toasts,
        ILogger logger,
        IDispatcher? dispatcher = null)
    {
        this.ViewModel = new SwitchBranchDialogViewModel(
            git, workingDirectory, currentBranch, toasts, logger, dispatcher);

        // LastFetchedDisplay and PullTooltip live on the dialog, so OneWay x:Bind never sees them
        // change; any ViewModel change re-evaluates every binding instead. The handler only runs
        // after InitializeComponent has created Bindings.
        this.ViewModel.PropertyChanged += (_, _) => this.Bindings.Update();

        this.PrimaryButtonClick += this.OnPrimaryButtonClick;
        this.Opened += this.OnOpened;

        this.InitializeComponent();
    }

    private async void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        // Focus the search box so the user can start typing immediately.
        this.SearchBox.Focus(FocusState.Programmatic);
        // Focus first so typing works while branches are still loading.
        await this.ViewModel.LoadAsync();
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Refuse dismissal when commit fails. The disabled-state of the apply
        // button already communicates this to the user.
        if (!this.ViewModel.TryCommitSelection())
        {
            // Cancel keeps the dialog open with the current query and selection intact.
            args.Cancel = true;
            return;
        }
    }

    private void OnBranchListDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (this.ViewModel.TryCommitSelection())
        {
            // Hide closes the dialog with ContentDialogResult.None rather than Primary, even
            // though the selection was committed.
            this.Hide();
        }
    }

    private void OnBranchListKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Handled is set only on a successful commit, so a refused Enter keeps routing.
        if (e.Key == Windows.System.VirtualKey.Enter && this.ViewModel.TryCommitSelection())
        {
            e.Handled = true;
            this.Hide();
        }
    }

    private static string FormatRelative(DateTimeOffset when)
    {
        // Uses local now; a timestamp in the future gives a negative diff and shows "just now".
        var diff = DateTimeOffset.Now - when;
        if (diff.TotalSeconds < 60) return "just now";
        // Casts truncate, e.g. 119 seconds shows "1m" and 47 hours shows "1d".
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h";
        return $"{(int)diff.TotalDays}d";
    }
}
