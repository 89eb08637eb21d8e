/*
 * Builds the "Color" submenu for a session card. It offers ten fixed hex swatches, then a
 * separator, then an optional "Custom…" entry that opens a ColorPicker dialog, then "None". Each
 * entry's Click handler writes straight to card.AccentColor: a palette hex string, a "#RRGGBB"
 * string from the dialog, or null. The card is the only shared state. The menu stores nothing
 * else, so every call to Build produces an independent submenu.
 */
using GardaBex.UI.Converters;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GardaBex.UI.Board;

/// <summary>
/// Swatch set rendered by the right-click menu's "Color" submenu.
/// </summary>
public static class AccentColorPickerFlyout
{
    /// <summary>
    /// Entries appear in this order as menu items, and each string is written unchanged to
    /// AccentColor when its item is clicked.
    /// </summary>
    public static readonly IReadOnlyList<string> Palette = new[]
    {
        "#FF6B6B", "#FFA94D", "#FFD43B", "#A9E34B", "#51CF66",
        "#22B8CF", "#339AF0", "#9775FA", "#E599F7", "#F783AC",
    };

    public static MenuFlyoutSubItem Build(
        SessionCardViewModel card,
        XamlRoot xamlRoot,
        ElementTheme requestedTheme)
    {
        // Only the card is null-checked, because every click handler dereferences it; xamlRoot is
        // tested further down.
        ArgumentNullException.ThrowIfNull(card);

        var sub = new MenuFlyoutSubItem { Text = "Color" };

        foreach (var hex in Palette)
        {
            var item = new MenuFlyoutItem { Text = hex };
            // When the converter returns null for a hex string, the item still appears and still
            // works, but shows only its text with no colored icon.
            var brush = HexToBrushConverter.TryGetBrush(hex);
            if (brush is not null)
            {
                item.Icon = new FontIcon
                {
                    Glyph = "\uEA3B", // Color / swatch
                    FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
                    Foreground = brush,
                    FontSize = 12,
                };
            }
            // Each Click lambda captures this iteration's hex, so every item assigns its own
            // swatch rather than a shared variable.
            var capturedHex = hex;
            item.Click += (_, _) => { card.AccentColor = capturedHex; };
            sub.Items.Add(item);
        }

        sub.Items.Add(new MenuFlyoutSeparator());

        // The dialog behind "Custom…" needs a XamlRoot to open, so the item is left out entirely
        // when none is given, leaving only the swatches and "None".
        if (xamlRoot is not null)
        {
            var customItem = new MenuFlyoutItem { Text = "Custom…" };
            customItem.Click += async (_, _) =>
                await ShowCustomPickerAsync(card, xamlRoot, requestedTheme);
            sub.Items.Add(customItem);
        }

        var noneItem = new MenuFlyoutItem { Text = "None" };
        // Null clears the accent, and the custom picker then falls back to its gray seed the next
        // time it opens.
        noneItem.Click += (_, _) => { card.AccentColor = null; };
        sub.Items.Add(noneItem);

        return sub;
    }

    private static async Task ShowCustomPickerAsync(SessionCardViewModel card, XamlRoot xamlRoot, ElementTheme requestedTheme)
    {
        // Seed the picker with the card's current accent so "Custom…" reopens near where
        // the user left off; fall back to neutral gray when the card has no color yet.
        var seed = Microsoft.UI.Colors.Gray;
        var existing = HexToBrushConverter.TryGetBrush(card.AccentColor);
        if (existing is not null) seed = existing.Color;

        // Alpha is disabled because only the RGB channels are written back.
        var picker = new ColorPicker
        {
            Color = seed,
            IsAlphaEnabled = false,
            ColorSpectrumShape = ColorSpectrumShape.Box,
            IsMoreButtonVisible = false,
            IsColorPreviewVisible = true,
            IsHexInputVisible = true,
        };

        var dialog = new ContentDialog
        {
            Title = "Pick an accent",
            Content = picker,
            PrimaryButtonText = "Apply",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            RequestedTheme = requestedTheme,
        };

        var result = await dialog.ShowAsync();
        // Cancel or any other dismissal leaves the card's accent unchanged.
        if (result != ContentDialogResult.Primary) return;

        var chosen = picker.Color;
        // Formats each channel as two uppercase hex digits, for example R=255, G=107, B=107 gives
        // "#FF6B6B", which matches the palette format.
        var hex = $"#{chosen.R:X2}{chosen.G:X2}{chosen.B:X2}";
        card.AccentColor = hex;
    }
}
