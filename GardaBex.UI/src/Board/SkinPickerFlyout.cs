using GardaBex.Skins;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GardaBex.UI.Upsell;

namespace GardaBex.UI.Board;

/// <summary>
/// Builds the per-card "Skin" submenu attached to a SessionCardView's
/// context menu. Lists a "Use global" pick naming the effective global skin,
/// which clears the card's override, and then each loaded skin. A card
/// override whose skin is no longer loaded shows as a disabled entry. When
/// user skins are not available, a gated entry invokes the upsell.
/// </summary>
public static class SkinPickerFlyout
{
    public static MenuFlyoutSubItem Build(SessionCardViewModel card, BoardViewModel boardVm)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(boardVm);

        var sub = new MenuFlyoutSubItem { Text = "Skin" };

        var globalId = boardVm.SettingsActiveSkinId;
        // The catalog lookup can miss when the global id names a skin that is not loaded; the raw
        // id is shown in the label instead of the name.
        var globalName = boardVm.SkinCatalog.FindById(globalId)?.Manifest.Name ?? globalId;

        var inherit = new ToggleMenuFlyoutItem
        {
            Text = "Use global (" + globalName + ")",
            IsChecked = card.SkinId is null,
        };
        // Setting the override to null makes the card follow the global skin again, so "Use
        // global" stays checked exactly when no override exists.
        inherit.Click += (_, _) => card.SkinId = null;
        sub.Items.Add(inherit);
        sub.Items.Add(new MenuFlyoutSeparator());

        foreach (var loaded in boardVm.SkinCatalog.LoadedSkins)
        {
            // Copied into a local so each Click handler captures its own id rather than the loop
            // variable's element.
            var skinId = loaded.Manifest.Id;
            var item = new ToggleMenuFlyoutItem
            {
                Text = loaded.Manifest.Name,
                IsChecked = string.Equals(card.SkinId, skinId, StringComparison.OrdinalIgnoreCase),
            };
            item.Click += (_, _) => card.SkinId = skinId;
            sub.Items.Add(item);
        }

        // Stale card override: the skin it names is no longer loaded.
        if (card.SkinId is { } staleId && boardVm.SkinCatalog.FindById(staleId) is null)
        {
            sub.Items.Add(new MenuFlyoutSeparator());
            var stale = new MenuFlyoutItem { Text = "(was " + staleId + ", missing)", IsEnabled = false };
            sub.Items.Add(stale);
        }

        // The gated entry is added alongside the loaded list, not instead of it, so loaded skins
        // stay selectable without the capability.
        if (!boardVm.Capabilities.UserSkinsLoad)
        {
            sub.Items.Add(new MenuFlyoutSeparator());
            var gated = new MenuFlyoutItem { Text = "Custom skins (paid)…" };
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the upsell
            // dialog needs.
            gated.Click += async (_, _) => await boardVm.ShowUpsellAsync(UpsellReason.CustomSkin).ConfigureAwait(true);
            sub.Items.Add(gated);
        }

        return sub;
    }

}
