/*
 * Wires a view model to a WebView2-backed diff view in both directions: view-model callbacks push
 * whole diffs or single-file replacements into the view, and the view's comment and
 * expand/collapse callbacks start async view-model calls without awaiting them. Until Initialize
 * runs, every handler returns early through null checks. The Send button builds a modal dialog
 * from the view model's basket entries. It lets the user untick entries and toggle an @ prefix on
 * each, then hands the chosen copies to SendSelectedAsync. DisposeView releases the diff view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardaBex.Core.ChangeView;
using GardaBex.Git;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace GardaBex.UI.ChangeView;

/// <summary>
/// The Changes dock panel: its own commit/base/context toolbar plus the WebView2 diff view.
/// </summary>
public sealed partial class ChangesPanel : UserControl
{
    /// <summary>
    /// Null until Initialize runs; once set, later Initialize calls return at the guard below.
    /// </summary>
    private ChangesViewModel? vm;
    /// <summary>
    /// Created in Initialize and cleared by DisposeView; the wiring lambdas use ?. so callbacks
    /// arriving after disposal do nothing.
    /// </summary>
    private WebView2DiffView? diffView;

    public ChangesPanel()
    {
        InitializeComponent();
    }

    /// <summary>Binds the view model + constructs the WebView2 diff view (once). Safe to call repeatedly.</summary>
    public void Initialize(ChangesViewModel vm, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(vm);
        ArgumentNullException.ThrowIfNull(logger);
        // A repeat call keeps the first view model, logger and diff view; the arguments of later
        // calls are only null-checked.
        if (this.vm is not null)
        {
            return; // DiffProduced/FileModelProduced and event handlers must not double-subscribe
        }

        this.vm = vm;
        // The items come before the DataContext, so the bound ContextWidth finds its item.
        ContextCombo.ItemsSource = ChangesViewModel.ContextWidths;
        DataContext = vm;

        diffView = new WebView2DiffView(logger);
        WebHost.Children.Add(diffView);

        // DiffProduced is added with +=, while FileModelProduced and the view's four callbacks are
        // plain assignments, so each of those holds just the handler set here.
        vm.DiffProduced += (model, comments, expanded, tooLarge) => diffView?.Render(model, comments, expanded, tooLarge);
        vm.FileModelProduced = (file, expanded, tooLarge) => diffView?.ReplaceFile(file, expanded, tooLarge);
        // The tasks are discarded, so the view's callback returns at once and a failure inside the
        // async call is not observed at this point.
        diffView.CommentUpserted = (file, line, text, deleted) => _ = vm.AddCommentAsync(file, line, text, deleted);
        diffView.CommentRemoved = (file, line, deleted) => _ = vm.RemoveCommentAsync(file, line, deleted);
        diffView.FileExpandRequested = path => _ = vm.ExpandFileAsync(path);
        diffView.FileCollapseRequested = path => _ = vm.CollapseFileAsync(path);
    }

    private void OnCollapseAllClick(object sender, RoutedEventArgs e) => diffView?.CollapseAll();

    private void OnExpandAllClick(object sender, RoutedEventArgs e) => diffView?.ExpandAll();

    private async void OnSendClick(object sender, RoutedEventArgs e)
    {
        if (vm is null)
        {
            return;
        }

        // With an empty basket, only an info dialog is shown and no send dialog opens.
        var comments = vm.BasketEntries;
        if (comments.Count == 0)
        {
            await ShowInfoAsync("No comments", "Add a comment on a diff line first.").ConfigureAwait(true);
            return;
        }

        var intro = new TextBox
        {
            Header = "Action message",
            Text = vm.CurrentIntro,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60,
        };

        // Each tuple keeps the include box, the @ box and the entry, so the choices can be read
        // back after the dialog closes.
        var rowChoices = new System.Collections.Generic.List<(CheckBox, CheckBox, CommentBasketEntry)>(comments.Count);
        var list = new StackPanel { Spacing = 4 };
        foreach (var entry in comments)
        {
            var label = $"{entry.FilePath.Replace('\\', '/')}:{entry.Line}{(entry.OnDeletedLine ? " (removed)" : "")} — {entry.Comment}";
            var check = new CheckBox { IsChecked = true, Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap } };
            var atToggle = new CheckBox { IsChecked = entry.IncludeAtPrefix, Content = "@", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            ToolTipService.SetToolTip(atToggle, "Prefix this path with @ so the agent treats it as a file mention");
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(check, 0);
            Grid.SetColumn(atToggle, 1);
            row.Children.Add(check);
            row.Children.Add(atToggle);
            rowChoices.Add((check, atToggle, entry));
            list.Children.Add(row);
        }

        var content = new StackPanel { Spacing = 10, MinWidth = 460 };
        content.Children.Add(intro);
        content.Children.Add(new TextBlock { Text = "Comments to send (toggle @ per comment)", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        content.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320 });

        var dialog = new ContentDialog
        {
            Title = "Send review comments",
            Content = content,
            PrimaryButtonText = "Send",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
        };

        // Any result other than Primary, such as Cancel or a dismissal, sends nothing.
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // A null IsChecked counts as unticked, and `with` makes record copies, so the basket
        // entries keep their own IncludeAtPrefix values.
        var selected = rowChoices
            .Where(r => r.Item1.IsChecked ?? false)
            .Select(r => r.Item3 with { IncludeAtPrefix = r.Item2.IsChecked ?? false })
            .ToList();
        // If every row was unticked, the method returns without a message.
        if (selected.Count == 0)
        {
            return;
        }

        // The intro is passed exactly as edited, including when it is empty.
        await vm.SendSelectedAsync(intro.Text, selected);
    }

    private System.Threading.Tasks.Task ShowInfoAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
        };
        // AsTask turns the WinRT async operation into a Task, so the caller can apply
        // ConfigureAwait to it.
        return dialog.ShowAsync().AsTask();
    }

    public void DisposeView()
    {
        // Clearing the field makes the toolbar handlers and the view-model lambdas skip the
        // disposed view; the view-model subscriptions themselves stay attached.
        diffView?.Dispose();
        diffView = null;
    }
}
