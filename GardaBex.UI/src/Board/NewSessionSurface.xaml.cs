using System;
using System.Linq;
using System.Threading;
using GardaBex.Git;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace GardaBex.UI.Board;

/// <summary>
/// Code-behind for <see cref="NewSessionSurface"/>. Kept thin: validation,
/// file-system probing, and filtering live on <see cref="NewSessionViewModel"/>.
/// </summary>
public sealed partial class NewSessionSurface : UserControl
{
    private NewSessionViewModel? _viewModel;

    /// <summary>
    /// True while <see cref="BranchPicker"/> has focus. Used by the
    /// <c>IsSuggestionListOpenProperty</c> callback to keep the suggestion
    /// popup closed while the picker isn't focused.
    /// </summary>
    private bool _branchHasFocus;

    public NewSessionSurface()
    {
        InitializeComponent();

        // Track focus on the picker via the AutoSuggestBox's own focus events.
        BranchPicker.GotFocus += (_, _) => _branchHasFocus = true;
        BranchPicker.LostFocus += (_, _) =>
        {
            _branchHasFocus = false;
            // Clearing suggestions on focus loss leaves an empty list, so the gate below keeps the
            // popup shut until the user types again.
            _viewModel?.ClearBranchSuggestions();
        };

        // Gate IsSuggestionListOpen sets: the popup stays closed when there
        // are no results or when the picker isn't actually focused.
        BranchPicker.RegisterPropertyChangedCallback(
            AutoSuggestBox.IsSuggestionListOpenProperty,
            OnBranchSuggestionListOpenChanged);
    }

    private void OnBranchSuggestionListOpenChanged(
        DependencyObject sender,
        DependencyProperty dp)
    {
        // The popup is forced closed whenever anything opens it while the picker lacks focus or
        // the filtered list is empty; the set re-enters this callback, which then sees false and
        // does nothing.
        if (BranchPicker.IsSuggestionListOpen &&
            (!_branchHasFocus || (_viewModel?.FilteredBranches.Count ?? 0) == 0))
        {
            BranchPicker.IsSuggestionListOpen = false;
        }
    }

    /// <summary>
    /// Active view model; the root of the surface's bindings.
    /// </summary>
    public NewSessionViewModel? ViewModel => _viewModel;

    public void Initialize(NewSessionViewModel viewModel)
    {
        // ItemsSource is cleared before swapping view models so the combo boxes don't hold items
        // from the previous view model while Bindings.Update rebinds SelectedValue.
        ModelComboBox.ItemsSource = null;
        EffortComboBox.ItemsSource = null;
        _viewModel = viewModel;
        // x:Bind paths root at ViewModel, which raises no change notification, so Bindings.Update
        // is what makes every binding read the new view model.
        Bindings.Update();
    }

    private void OnBranchTextChanged(
        AutoSuggestBox sender,
        AutoSuggestBoxTextChangedEventArgs args)
    {
        if (_viewModel is null) return;
        // Ignore programmatic text sets — only the user is allowed to drive
        // suggestion refreshes.
        if (args.Reason !=
            AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }

        // If the text already names the selected branch, do not reopen the
        // popup or refresh suggestions — the selection is already good.
        if (string.Equals(sender.Text,
                _viewModel.SelectedBranch?.Name,
                StringComparison.Ordinal))
        {
            _viewModel.ClearBranchSuggestions();
            sender.IsSuggestionListOpen = false;
            return;
        }

        _viewModel.RefreshBranchSuggestions();
        // The list opens only when there are results; an empty filter would otherwise show an
        // empty popup.
        sender.IsSuggestionListOpen = _viewModel.FilteredBranches.Count > 0;
    }

    /// <summary>
    /// Forwards the user's <see cref="TextBox"/> text changes to
    /// <see cref="NewSessionViewModel.OnWorkingDirectoryTypedAsync"/>.
    /// </summary>
    private async void OnWorkingDirectoryTextChanged(
        object sender, TextChangedEventArgs e)
    {
        if (_viewModel is null) return;
        try
        {
            // ConfigureAwait(false) means any code after this await may run off the UI thread, so
            // nothing touching controls may follow it here.
            await _viewModel.OnWorkingDirectoryTypedAsync(
                _viewModel.WorkingDirectory, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            // A failed probe must not take down the surface.
        }
    }

    /// <summary>
    /// User picks an autocomplete suggestion or commits via Enter →
    /// resolve to a <see cref="BranchInfo"/> and write back to
    /// <see cref="NewSessionViewModel.SelectedBranch"/>, syncing the text
    /// box to the branch name.
    /// </summary>
    private void OnBranchQuerySubmitted(
        AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        if (_viewModel is null) return;
        BranchInfo? chosen = (args.ChosenSuggestion as NewSessionBranchRow)?.Branch;
        if (chosen is null)
        {
            var query = (args.QueryText ?? string.Empty).Trim();
            // Typed text without a chosen suggestion only resolves to a branch already in the
            // filtered list, matched case-insensitively after trimming; no match leaves the
            // selection unchanged.
            chosen = _viewModel.FilteredBranches
                .FirstOrDefault(r => string.Equals(r.Name, query, StringComparison.OrdinalIgnoreCase))
                ?.Branch;
        }
        if (chosen is null) return;
        _viewModel.SelectedBranch = chosen;
        // Setting Text raises TextChanged with a non-user reason, which OnBranchTextChanged
        // ignores, so this write does not refresh suggestions.
        sender.Text = chosen.Name;
        _viewModel.ClearBranchSuggestions();
    }

    /// <summary>
    /// Re-stamp the placement VM when the user selects "Create new
    /// worktree": clicking the radio drives the VM's
    /// <c>SelectedPlacement</c> to <see cref="Placement.CreateNew"/>.
    /// </summary>
    private void OnCreateNewRadioChecked(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        _viewModel.SelectedPlacement = Placement.CreateNew;
    }

    /// <summary>
    /// Drive the VM's <c>SelectedPlacement</c> on radio click. If the VM is
    /// already on one of the use-existing placements this is a no-op;
    /// otherwise the soft-conflict state picks the variant.
    /// </summary>
    private void OnUseExistingRadioChecked(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        var current = _viewModel.SelectedPlacement;
        // Returning early keeps an existing soft-conflict variant from being overwritten when the
        // radio is re-checked by the IsChecked binding.
        if (current == Placement.SwitchBranchInExisting ||
            current == Placement.OpenExistingSameBranch) return;
        _viewModel.SelectedPlacement = _viewModel.HasSoftConflict
            ? Placement.OpenExistingSameBranch
            : Placement.SwitchBranchInExisting;
    }

    private void OnWorkHereRadioChecked(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        _viewModel.SelectedPlacement = Placement.WorkHere;
    }

    /// <summary>
    /// Three static <c>IsX</c> predicates used by the radio buttons'
    /// <c>IsChecked</c> function bindings — each is a one-line check
    /// around <see cref="Placement"/>.
    /// </summary>
    public static bool IsCreateNew(Placement p) => p == Placement.CreateNew;
    public static bool IsUseExisting(Placement p)
        => p == Placement.SwitchBranchInExisting || p == Placement.OpenExistingSameBranch;
    public static bool IsWorkHere(Placement p) => p == Placement.WorkHere;

    /// <summary>
    /// Forward an item-click in <see cref="RecentsList"/> to
    /// <see cref="NewSessionViewModel.ClickRecentCommand"/>.
    /// </summary>
    private void OnRecentItemClick(object sender, ItemClickEventArgs e)
    {
        if (_viewModel is null) return;
        if (e.ClickedItem is RecentDirectoryRow row)
            _viewModel.ClickRecentCommand.Execute(row);
    }

    /// <summary>
    /// Per-row Remove button — calls
    /// <see cref="NewSessionViewModel.RemoveRecentCommand"/> with the row
    /// payload carried on <see cref="FrameworkElement.Tag"/>.
    /// </summary>
    private void OnRemoveRecentClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        if (sender is FrameworkElement fe && fe.Tag is RecentDirectoryRow row)
            _viewModel.RemoveRecentCommand.Execute(row);
    }

    /// <summary>
    /// Per-row "Keep" button — calls
    /// <see cref="NewSessionViewModel.KeepStaleRecentCommand"/> with the
    /// row payload carried on <see cref="FrameworkElement.Tag"/>.
    /// </summary>
    private void OnKeepRecentClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        if (sender is FrameworkElement fe && fe.Tag is RecentDirectoryRow row)
            _viewModel.KeepStaleRecentCommand.Execute(row);
    }

    /// <summary>
    /// Escape-key cancel — the keyboard analog of clicking the Cancel button.
    /// </summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            // Escape is marked handled even when no view model is set, so the key never bubbles
            // past this surface.
            _viewModel?.CancelCommand.Execute(null);
            e.Handled = true;
        }
    }
}
