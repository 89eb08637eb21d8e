using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Board;

/// <summary>
/// Shared <see cref="ContentDialog"/>-driven confirmation prompt for the four "rebind" flows:
/// <list type="number">
///   <item><description>Branch switch — <c>git checkout {branch}</c> non-destructive, agent keeps running.</description></item>
///   <item><description>Worktree switch — restart agent in <c>{path}</c>, stop current session.</description></item>
///   <item><description>Create + switch worktree — <c>git worktree add {path} {branch}</c> followed by the switch above.</description></item>
///   <item><description>Change working directory — restart agent in <c>{path}</c>, stop current session.</description></item>
/// </list>
/// </summary>
public static class RebindConfirmationDialog
{
    /// <summary>Branch-switch confirmation: <c>"Switch branch to '{branch}'? Run 'git checkout {branch}' in the worktree. The agent keeps running."</c>.</summary>
    public static Task<bool> ConfirmSwitchBranchAsync(string branch, XamlRoot xamlRoot)
        => ShowAsync(
            title: $"Switch branch to '{branch}'?",
            content: $"Run 'git checkout {branch}' in the worktree. The agent keeps running.",
            xamlRoot);

    /// <summary>Worktree-switch confirmation: <c>"Switch worktree? Stop session, restart in '{path}'?"</c>.</summary>
    public static Task<bool> ConfirmSwitchWorktreeAsync(string path, XamlRoot xamlRoot)
        => ShowAsync(
            title: "Switch worktree?",
            content: $"Stop session, restart in '{path}'?",
            xamlRoot);

    /// <summary>Create + switch confirmation: <c>"Create new worktree? Stop session, run 'git worktree add {path} {branch}', restart in the new worktree?"</c>.</summary>
    public static Task<bool> ConfirmCreateAndSwitchWorktreeAsync(string path, string branch, XamlRoot xamlRoot)
        => ShowAsync(
            title: "Create new worktree?",
            content: $"Stop session, run 'git worktree add {path} {branch}', restart in the new worktree?",
            xamlRoot);

    /// <summary>Change-working-directory confirmation: <c>"Change working directory? Stop session, restart in '{path}'?"</c>.</summary>
    public static Task<bool> ConfirmChangeWorkingDirectoryAsync(string path, XamlRoot xamlRoot)
        => ShowAsync(
            title: "Change working directory?",
            content: $"Stop session, restart in '{path}'?",
            xamlRoot);

    /// <summary>
    /// All four prompts share one Yes/Cancel shape. True means only the primary button was chosen,
    /// so closing with Escape, cancelling or the secondary button all return false.
    /// </summary>
    private static async Task<bool> ShowAsync(string title, string content, XamlRoot xamlRoot)
    {
        // Match the host window theme.
        var theme = (xamlRoot.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;

        // Setting XamlRoot is required for a WinUI 3 ContentDialog to attach to the host window.
        // RequestedTheme is copied from the root content's ActualTheme, because the dialog does
        // not follow the window theme otherwise, and Default is used when the root is not a
        // FrameworkElement.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = "Yes, do it",
            SecondaryButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            RequestedTheme = theme,
        };

        // Only one ContentDialog can be open per thread. Calling this while another dialog is
        // showing makes ShowAsync throw, and the exception propagates to the caller.
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }
}
