using GardaBex.Identity;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Upsell;

/// <summary>
/// Paid-feature upsell, shown the first moment the user can feel a paid-only
/// ability: the second concurrent session, or reaching for Personalization or a
/// custom skin.
/// </summary>
/// <remarks>
/// Renders as a modal <see cref="ContentDialog"/> hosted on the supplied
/// <see cref="XamlRoot"/>. The primary button opens the upgrade page through the
/// supplied <see cref="IBrowserLauncher"/> and returns true; "Not now" returns false.
/// </remarks>
public static class UpsellPrompt
{
    /// <summary>
    /// Shows the upsell for <paramref name="reason"/> and returns whether the user
    /// went to upgrade.
    /// </summary>
    /// <param name="xamlRoot">The host window's <see cref="XamlRoot"/>.</param>
    /// <param name="reason">Why the user is being asked to upgrade; selects the copy.</param>
    /// <param name="upgradeUrl">
    /// Hosted upgrade page URL. Launched through the OS default browser; this
    /// class does not host checkout.
    /// </param>
    /// <param name="browser">Browser launcher seam. Must not be null.</param>
    /// <returns>
    /// True when the user chose to upgrade (the page was opened); false on "Not
    /// now" or if <paramref name="xamlRoot"/> is null.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="browser"/> is null. The URL is not validated here; the
    /// caller owns it.
    /// </exception>
    public static async Task<bool> ShowAsync(
        XamlRoot xamlRoot,
        UpsellReason reason,
        string upgradeUrl,
        IBrowserLauncher browser)
    {
        ArgumentNullException.ThrowIfNull(browser);
        // A null root returns false without showing anything, but a null browser throws, because
        // it is checked first.
        if (xamlRoot is null)
        {
            return false;
        }

        var (title, body) = CopyFor(reason);
        var dialog = new ContentDialog
        {
            Title = title,
            Content = body,
            PrimaryButtonText = "Upgrade at vendor.example",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            // Render against the host window's theme, not the process default.
            RequestedTheme = (xamlRoot.Content as FrameworkElement)?.ActualTheme
                ?? ElementTheme.Default,
        };

        var result = await dialog.ShowAsync();
        // Dismissing the dialog any other way, such as Escape or closing it, has the same result
        // as "Not now", and the browser is never launched.
        if (result == ContentDialogResult.Primary)
        {
            browser.Launch(upgradeUrl);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Title and body copy per upsell reason.
    /// </summary>
    /// <param name="reason">The upsell trigger.</param>
    /// <returns>The dialog title and body text.</returns>
    public static (string Title, string Body) CopyFor(UpsellReason reason) => reason switch
    {
        UpsellReason.SecondSession => (
            "One session at a time on the free plan",
            "The free plan runs a single session. Upgrade to run as many sessions side by side as you like."),
        UpsellReason.Personalization => (
            "Appearance personalization is a paid feature",
            "Terminal and board colours, fonts, and sizing are part of the paid plan. " +
            "Theme and text size stay free. Upgrade to personalize the look of your board."),
        UpsellReason.CustomSkin => (
            "Custom skins are a paid feature",
            "The free plan includes the built-in skins and accent colours. " +
            "Upgrade to install and use your own skins."),
        _ => ("Upgrade to unlock more", "This feature is part of the paid plan. Upgrade at vendor.example to unlock it."),
    };
}
