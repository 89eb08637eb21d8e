/*
 * Asks the user how to handle uncommitted tracked changes before a branch switch, and maps the
 * button they press to a DirtyStrategy. ShowAsync has BuildContent assemble the message panel and
 * copies the host's theme onto the dialog. It then awaits the modal result and converts it to
 * Stash, BringWithMe or null. The only shared value is the cap on listed files.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GardaBex.Core;
using GardaBex.Git;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Board;

/// <summary>
/// Simplified 3-way dialog shown when a branch switch finds uncommitted tracked
/// changes.
/// </summary>
public static class DirtyBranchSwitchDialog
{
    /// <summary>
    /// Caps the file list, so 25 dirty files show 20 lines followed by "… and 5 more".
    /// </summary>
    private const int MaxListedFiles = 20;

    /// <summary>
    /// Show the 3-way dirty-switch dialog. Returns the chosen
    /// <see cref="DirtyStrategy"/>, or <c>null</c> on cancel/close.
    /// </summary>
    public static async Task<DirtyStrategy?> ShowAsync(
        string branch,
        IReadOnlyList<GitDirtyFile> dirtyFiles,
        XamlRoot xamlRoot)
    {
        var content = BuildContent(branch, dirtyFiles);
        // Uses the root element's actual theme so the dialog matches the window, and falls back to
        // Default when the root content is not a FrameworkElement.
        var theme = (xamlRoot.Content as FrameworkElement)?.ActualTheme
                    ?? ElementTheme.Default;

        var dialog = new ContentDialog
        {
            Title = "You have uncommitted changes",
            Content = content,
            PrimaryButtonText = "Stash & switch",
            SecondaryButtonText = "Bring changes with me",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            RequestedTheme = theme
        };

        var result = await dialog.ShowAsync();
        // Cancel, Escape or any other dismissal returns null, which callers treat as abandoning
        // the switch.
        return result switch
        {
            ContentDialogResult.Primary => DirtyStrategy.Stash,
            ContentDialogResult.Secondary => DirtyStrategy.BringWithMe,
            _ => null
        };
    }


    private static StackPanel BuildContent(
        string branch,
        IReadOnlyList<GitDirtyFile> dirtyFiles)
    {
        var stack = new StackPanel { Spacing = 8 };

        stack.Children.Add(new TextBlock
        {
            Text = $"Switching to '{branch}' would affect these tracked changes:",
            TextWrapping = TextWrapping.Wrap
        });

        // Each line is the status code, two spaces, then the path; an empty list gives empty text.
        var fileList = string.Join("\n", dirtyFiles
            .Take(MaxListedFiles)
            .Select(f => $"{f.StatusCode}  {f.Path}"));

        if (dirtyFiles.Count > MaxListedFiles)
        {
            fileList += $"\n… and {dirtyFiles.Count - MaxListedFiles} more";
        }

        // A monospace font with no wrapping keeps the status codes aligned, and selectable text
        // lets users copy paths.
        stack.Children.Add(new TextBlock
        {
            Text = fileList,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.NoWrap
        });

        stack.Children.Add(new TextBlock
        {
            Text = "Stash & switch parks your changes (restore them later with "
                   + "'git stash pop'). Bring changes with me merges them onto "
                   + "the target branch and may leave conflict markers.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });

        return stack;
    }
}
