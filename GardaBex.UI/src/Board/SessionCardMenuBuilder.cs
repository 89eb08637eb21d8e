/*
 * Builds the context menu for one session card and wires each entry to calls on the card or the
 * board view model. CommandSet fixes which commands appear and in what order from two flags, and
 * Build turns that list into flyout items, reading enabled and checked states once, when the menu
 * is built. Two Opened handlers run on every open: one applies the requested theme to the menu's
 * presenter, the other refills the worktree submenu. Rename goes through a dialog that rejects
 * blank names, restores focus after closing and renames by the session id captured before it
 * opened.
 */
using GardaBex.Identity;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Board;

public static class SessionCardMenuBuilder
{
    /// <summary>
    /// Each constant is both the visible item text and the key that Build switches on, so changing
    /// one changes the label and the match together.
    /// </summary>
    public const string Appearance = "Appearance";
    public const string RestartSession = "Restart session";
    public const string NotifyOnFinish = "Notify on finish";
    public const string Shortcut = "Shortcut";
    public const string MarkSeen = "Mark seen";
    public const string Rename = "Rename…";
    public const string SwitchBranch = "Switch branch…";
    public const string SwitchWorkingDirectory = "Switch working directory…";
    public const string SwitchWorktree = "Switch worktree";
    public const string NewWorktree = "New worktree…";
    public const string RefreshBranch = "Refresh branch";
    public const string CloseSession = "Close session";

    /// <summary>
    /// Returns four fixed commands, then Mark seen only when unseen markers are shown, then five
    /// binding commands, Refresh branch only when the branch lookup failed, and Close session
    /// always last. With both flags false that is 10 entries; with both true, 12.
    /// </summary>
    public static IReadOnlyList<string> CommandSet(bool showUnseenMarker, bool branchLookupFailed)
    {
        // The list order is the menu order, because Build adds items while walking it.
        var items = new List<string>
        {
            RestartSession, Appearance, NotifyOnFinish, Shortcut,
        };
        if (showUnseenMarker)
        {
            items.Add(MarkSeen);
        }
        items.Add(Rename);
        items.Add(SwitchBranch);
        items.Add(SwitchWorkingDirectory);
        items.Add(SwitchWorktree);
        items.Add(NewWorktree);
        if (branchLookupFailed)
        {
            items.Add(RefreshBranch);
        }
        items.Add(CloseSession);
        return items;
    }

    /// <summary>
    /// Only card and boardVm are checked for null. A null xamlRoot still yields a menu, but Rename
    /// then shows nothing and New worktree is disabled.
    /// </summary>
    public static MenuFlyout Build(
        SessionCardViewModel card,
        BoardViewModel boardVm,
        XamlRoot? xamlRoot,
        ElementTheme requestedTheme,
        Action? restoreFocus = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(boardVm);

        var flyout = new MenuFlyout();

        // Once the flyout is open its presenter exists in the visual tree;
        // walk up from the first item and apply the requested theme to it.
        var themeAtOpen = requestedTheme;
        // Runs on every open and stops early when the menu has no items, since the walk starts
        // from the first item.
        flyout.Opened += (_, _) =>
        {
            if (flyout.Items.Count == 0) return;
            DependencyObject? root = flyout.Items[0];
            // Climbs parents until it reaches the presenter or runs out at the top of the tree; in
            // the second case no theme is set.
            while (root is not null and not MenuFlyoutPresenter)
            {
                root = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(root);
            }
            if (root is MenuFlyoutPresenter presenter)
            {
                presenter.RequestedTheme = themeAtOpen;
            }
        };

        // The unseen-marker setting and the lookup flag are read now, so a change while the menu
        // is open shows only in the next built menu.
        foreach (var command in CommandSet(boardVm.Settings.ShowUnseenMarker, card.BranchLookupFailed))
        {
            switch (command)
            {
                case RestartSession:
                    var restartItem = new MenuFlyoutItem { Text = RestartSession };
                    // Restart is blocked only while the session is Starting; every other status
                    // allows it.
                    restartItem.IsEnabled = card.Status != GardaBex.Core.SessionStatus.Starting;
                    if (!restartItem.IsEnabled)
                    {
                        ToolTipService.SetToolTip(restartItem, "Session is currently starting — wait.");
                    }
                    restartItem.Click += async (_, _) => await boardVm.RestartSessionAsync(card);
                    flyout.Items.Add(restartItem);
                    break;

                case Appearance:
                    // The Appearance submenu is built elsewhere and receives the same root and
                    // theme.
                    flyout.Items.Add(AppearanceMenuFlyout.Build(card, boardVm, xamlRoot, requestedTheme));
                    break;

                case NotifyOnFinish:
                    var notifyItem = new ToggleMenuFlyoutItem
                    {
                        Text = NotifyOnFinish,
                        IsChecked = card.NotifyOnFinish,
                    };
                    notifyItem.Click += (s, _) =>
                    {
                        // The toggle has already flipped IsChecked when Click fires, so the card
                        // takes the new state; a sender of another type yields false.
                        card.NotifyOnFinish = (s as ToggleMenuFlyoutItem)?.IsChecked ?? false;
                    };
                    flyout.Items.Add(notifyItem);
                    break;

                case Shortcut:
                    // Ctrl+1..9 recall the bound session (BoardViewModel.RecallSlot).
                    var shortcutItem = new MenuFlyoutSubItem { Text = Shortcut };
                    for (var slot = 1; slot <= 9; slot++)
                    {
                        // A for loop shares one variable across iterations, so without this copy
                        // every item would bind slot 10, the value after the loop ends.
                        var bound = slot;
                        var slotItem = new MenuFlyoutItem { Text = $"Ctrl+{slot}" };
                        slotItem.Click += (_, _) => boardVm.BindSlot(bound, card);
                        shortcutItem.Items.Add(slotItem);
                    }
                    var noSlotItem = new MenuFlyoutItem { Text = "None" };
                    // No slot is 0, so None on a card without a slot does nothing.
                    noSlotItem.Click += (_, _) => boardVm.UnbindSlot(card.SlotNumber ?? 0);
                    shortcutItem.Items.Add(noSlotItem);
                    flyout.Items.Add(shortcutItem);
                    break;

                case MarkSeen:
                    var seenItem = new MenuFlyoutItem { Text = MarkSeen };
                    // The session is marked by id rather than by card object.
                    seenItem.Click += (_, _) => boardVm.MarkSessionSeen(card.SessionId);
                    flyout.Items.Add(seenItem);
                    break;

                case Rename:
                    var renameItem = new MenuFlyoutItem { Text = Rename };
                    // Rename is the only command that receives restoreFocus.
                    renameItem.Click += async (_, _) => await ShowRenameDialogAsync(card, boardVm, xamlRoot, requestedTheme, restoreFocus);
                    flyout.Items.Add(renameItem);
                    break;

                case SwitchBranch:
                    var switchBranchItem = new MenuFlyoutItem { Text = SwitchBranch };
                    // The same IsBindingChangeEnabled flag gates Switch branch, Switch working
                    // directory, Switch worktree and New worktree.
                    switchBranchItem.IsEnabled = card.IsBindingChangeEnabled;
                    if (!switchBranchItem.IsEnabled)
                    {
                        ToolTipService.SetToolTip(switchBranchItem, "Session is stopped or starting — cannot switch branch.");
                    }
                    switchBranchItem.Click += async (_, _) => await boardVm.OpenSwitchBranchDialogAsync(card);
                    flyout.Items.Add(switchBranchItem);
                    break;

                case SwitchWorkingDirectory:
                    var switchCwdItem = new MenuFlyoutItem { Text = SwitchWorkingDirectory };
                    switchCwdItem.IsEnabled = card.IsBindingChangeEnabled;
                    if (!switchCwdItem.IsEnabled)
                    {
                        ToolTipService.SetToolTip(switchCwdItem, "Session is stopped or starting — cannot switch working directory.");
                    }
                    switchCwdItem.Click += async (_, _) => await boardVm.ChangeWorkingDirectoryAsync(card, xamlRoot);
                    flyout.Items.Add(switchCwdItem);
                    break;

                case SwitchWorktree:
                    // Filled with the repository's worktrees each time the menu opens.
                    var switchWorktreeItem = new MenuFlyoutSubItem { Text = SwitchWorktree, IsEnabled = card.IsBindingChangeEnabled };
                    // A second Opened handler, run after the theme handler was attached, so the
                    // submenu reflects the worktrees at each open.
                    flyout.Opened += async (_, _) =>
                    {
                        // Clearing first keeps repeated opens from stacking duplicate entries.
                        switchWorktreeItem.Items.Clear();
                        // A disabled submenu stays empty and does no worktree lookup.
                        if (!switchWorktreeItem.IsEnabled) return;
                        try
                        {
                            foreach (var worktree in await card.LoadWorktreesAsync(CancellationToken.None))
                            {
                                // "main" is how the rebind names the main checkout.
                                var target = worktree.IsMain ? "main" : worktree.Path;
                                // A worktree at C:\w\feat on branch feat is labelled "C:\w\feat
                                // (feat)"; the main one shows "main checkout" with its branch.
                                var worktreeItem = new MenuFlyoutItem { Text = $"{(worktree.IsMain ? "main checkout" : worktree.Path)} ({worktree.Branch})" };
                                // Each foreach iteration has its own target, so every item
                                // switches to its own worktree.
                                worktreeItem.Click += async (_, _) => await boardVm.SwitchWorktreeAsync(card, target);
                                switchWorktreeItem.Items.Add(worktreeItem);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Git fails when the session's folder is gone; the submenu then stays empty.
                            Serilog.Log.Warning(ex, "Session card menu: listing the worktrees failed.");
                        }
                    };
                    flyout.Items.Add(switchWorktreeItem);
                    break;

                case NewWorktree:
                    // Also disabled without a root, which is why the null-forgiving xamlRoot below
                    // is only used when a root exists.
                    var newWorktreeItem = new MenuFlyoutItem { Text = NewWorktree, IsEnabled = card.IsBindingChangeEnabled && xamlRoot is not null };
                    newWorktreeItem.Click += async (_, _) => await boardVm.CreateAndSwitchWorktreeAsync(card, xamlRoot!);
                    flyout.Items.Add(newWorktreeItem);
                    break;

                case RefreshBranch:
                    var refreshBranchItem = new MenuFlyoutItem { Text = RefreshBranch };
                    ToolTipService.SetToolTip(
                        refreshBranchItem,
                        "Re-run the branch lookup against the working tree.");
                    refreshBranchItem.Click += (_, _) =>
                    {
                        // Skips silently when the command reports it cannot run.
                        if (card.RefreshBranchCommand.CanExecute(null))
                        {
                            card.RefreshBranchCommand.Execute(null);
                        }
                    };
                    flyout.Items.Add(refreshBranchItem);
                    break;

                case CloseSession:
                    // The separator sets Close session apart at the end of the menu.
                    flyout.Items.Add(new MenuFlyoutSeparator());
                    var closeItem = new MenuFlyoutItem { Text = CloseSession };
                    closeItem.Click += async (_, _) => await boardVm.RemoveSessionWithWorktreeCleanupAsync(card, xamlRoot);
                    flyout.Items.Add(closeItem);
                    break;
            }
        }

        return flyout;
    }

    /// <summary>
    /// Shows a rename dialog and applies the trimmed name; nothing is renamed on Cancel or a blank
    /// name.
    /// </summary>
    private static async Task ShowRenameDialogAsync(SessionCardViewModel card, BoardViewModel boardVm, XamlRoot? xamlRoot, ElementTheme requestedTheme, Action? restoreFocus)
    {
        // A dialog needs a root to show; without one the method returns without restoring focus.
        if (xamlRoot is null)
        {
            return;
        }

        // Captured before the dialog awaits, so the rename targets this session id even if the
        // card changes meanwhile.
        var sessionId = card.SessionId;
        var currentName = card.Name;

        // The whole current name is selected, so typing replaces it.
        var inputBox = new TextBox
        {
            Text = currentName,
            PlaceholderText = "Session name",
            SelectionStart = 0,
            SelectionLength = currentName.Length,
        };

        var errorText = new TextBlock
        {
            Text = "Name must not be empty.",
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            FontSize = 12,
            Visibility = Visibility.Collapsed,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0),
        };

        var panel = new StackPanel { Spacing = 0 };
        panel.Children.Add(inputBox);
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Rename session",
            Content = panel,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            RequestedTheme = requestedTheme,
        };
        // Setting Cancel keeps the dialog open on a blank name and shows the error; the error
        // stays visible once shown.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var text = inputBox.Text?.Trim() ?? string.Empty;
            if (text.Length == 0)
            {
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };
        // Puts the caret in the box as soon as the dialog is visible.
        dialog.Opened += (_, _) => inputBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);

        ContentDialogResult result;
        try
        {
            // The finally block restores focus whether ShowAsync returns or throws.
            result = await dialog.ShowAsync();
        }
        finally
        {
            // Restore focus only after the dialog has fully closed.
            try
            {
                restoreFocus?.Invoke();
            }
            catch
            {
                // A failed focus restore must not block the rename.
            }
        }

        if (result == ContentDialogResult.Primary)
        {
            // The text is read and trimmed again here, so "  build  " is saved as "build".
            var newName = inputBox.Text?.Trim() ?? string.Empty;
            if (newName.Length > 0)
            {
                await boardVm.RenameSessionAsync(sessionId, newName);
            }
        }
    }
}
