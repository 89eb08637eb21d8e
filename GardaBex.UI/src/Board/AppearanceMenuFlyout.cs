using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Board;

/// <summary>
/// Single source for the card context menu's outer "Appearance" submenu, so
/// the submenu label and the rendered child order stay the same on every
/// surface that builds a session-card right-click menu.
/// </summary>
public static class AppearanceMenuFlyout
{
    /// <summary>
    /// Builds the "Appearance" submenu.
    /// </summary>
    /// <param name="xamlRoot">
    /// Root of the surface that owns the source control. Used by the
    /// AccentColorPickerFlyout's inner "Custom…" ContentDialog and by the
    /// "Terminal…" item so dialogs open against the window the menu was
    /// summoned from.
    /// </param>
    /// <param name="requestedTheme">
    /// Theme propagated into the inner ContentDialog as
    /// <c>RequestedTheme</c>.
    /// </param>
    /// <param name="boardVm">
    /// <see cref="BoardViewModel"/> owner of the card. Required for the
    /// "Terminal…" MenuFlyoutItem click delegate, which calls
    /// <see cref="BoardViewModel.CustomizeSessionAppearanceAsync"/>.
    /// </param>
    /// <param name="card">
    /// Session card the submenu acts on. Forwarded to
    /// <see cref="AccentColorPickerFlyout.Build"/> and
    /// <see cref="SkinPickerFlyout.Build"/> unchanged.
    /// </param>
    /// <returns>
    /// A fully composed <see cref="MenuFlyoutSubItem"/> with sub-items in
    /// the order Color, Skin, Terminal…. Callers attach the returned submenu to their surface's
    /// existing context menu flyout's <c>Items</c>.
    /// </returns>
    public static MenuFlyoutSubItem Build(
        SessionCardViewModel card,
        BoardViewModel boardVm,
        XamlRoot xamlRoot,
        ElementTheme requestedTheme)
    {
        // xamlRoot is not checked. When it is null, the Color submenu omits "Custom…" and the null
        // is passed to CustomizeSessionAppearanceAsync as is.
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(boardVm);

        // Color and Skin are added here and Terminal… is appended afterwards, which gives the
        // documented order Color, Skin, Terminal….
        var appearance = new MenuFlyoutSubItem
        {
            Text = "Appearance",
            Items =
            {
                AccentColorPickerFlyout.Build(card, xamlRoot, requestedTheme),
                SkinPickerFlyout.Build(card, boardVm),
            },
        };

        // Append the "Terminal…" trigger item; clicking invokes
        // BoardViewModel.CustomizeSessionAppearanceAsync.
        var customizeItem = new MenuFlyoutItem { Text = "Terminal…" };
        // The click handler captures card and xamlRoot, so it acts on the card the menu was built
        // for.
        customizeItem.Click += async (_, _) => await boardVm.CustomizeSessionAppearanceAsync(card, xamlRoot);
        appearance.Items.Add(customizeItem);

        return appearance;
    }
}
