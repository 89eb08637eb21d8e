/*
 * Lets the user add, edit, delete and insert saved shell commands, passing each action to a
 * FocusViewModel. Initialize must be called first; until then every handler returns without
 * effect. Add and edit go through a modal dialog that yields a title and command pair, or null
 * when cancelled or when the command is blank. Double-tapping an item sends its command to the
 * shell.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using GardaBex.Persistence.Models;

namespace GardaBex.UI.Focus;

public sealed partial class ShellCommandsPanel : UserControl
{
    private FocusViewModel? _viewModel;

    public ShellCommandsPanel()
    {
        InitializeComponent();
    }

    public void Initialize(FocusViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // Only the first view model is kept and later calls are ignored, so the list's ItemsSource
        // stays bound to the first SavedCommands collection.
        if (_viewModel is not null)
        {
            return;
        }

        _viewModel = viewModel;
        CommandList.ItemsSource = viewModel.SavedCommands;
    }

    private async void OnAddClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        var result = await ShowEditDialogAsync(null);
        if (result is null)
        {
            return;
        }

        _viewModel.AddSavedCommand(result.Value.Title, result.Value.Command);
    }

    private async void OnEditClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // The target command is read from the sender's DataContext, and a sender without a
        // SavedShellCommand context does nothing.
        if (sender is FrameworkElement fe &&
            fe.DataContext is SavedShellCommand cmd)
        {
            var result = await ShowEditDialogAsync(cmd);
            if (result is null)
            {
                return;
            }

            _viewModel.UpdateSavedCommand(cmd, result.Value.Title, result.Value.Command);
        }
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        if (sender is FrameworkElement fe &&
            fe.DataContext is SavedShellCommand cmd)
        {
            _viewModel.DeleteSavedCommand(cmd);
        }
    }

    private void OnItemDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        if (sender is FrameworkElement fe &&
            fe.DataContext is SavedShellCommand cmd)
        {
            // The returned task is discarded, so the handler returns at once, and the event is
            // marked handled so it goes no further.
            _ = _viewModel.InsertIntoShellAsync(cmd.Command);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns null when cancelled, and passing an existing command prefills both boxes and
    /// switches the dialog title to editing.
    /// </summary>
    private async Task<(string Title, string Command)?> ShowEditDialogAsync(SavedShellCommand? existing)
    {
        var titleBox = new TextBox
        {
            Header = "Title (optional)",
            Text = existing?.Title ?? string.Empty,
            AcceptsReturn = false,
        };

        var commandBox = new TextBox
        {
            Header = "Command",
            Text = existing?.Command ?? string.Empty,
            AcceptsReturn = false,
            PlaceholderText = "e.g. dotnet build",
        };

        var panel = new StackPanel { Spacing = 12, MinWidth = 360 };
        panel.Children.Add(titleBox);
        panel.Children.Add(commandBox);

        var dialog = new ContentDialog
        {
            Title = existing is null ? "Add command" : "Edit command",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot,
            RequestedTheme = this.ActualTheme,
        };

        // Save starts disabled for an empty or whitespace-only command and is rechecked on every
        // text change, so typing a single space leaves it disabled.
        dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(commandBox.Text);
        commandBox.TextChanged += (_, _) =>
        {
            dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(commandBox.Text);
        };

        var result = await dialog.ShowAsync();
        // The text is checked again after the dialog closes, so only a Primary result with
        // non-blank command text gives a value, while the title may stay empty.
        if (result != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(commandBox.Text))
        {
            return null;
        }

        return (titleBox.Text, commandBox.Text);
    }
}
