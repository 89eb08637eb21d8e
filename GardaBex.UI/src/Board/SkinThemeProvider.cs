using GardaBex.Core.Theming;
using GardaBex.Skins;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace GardaBex.UI.Board;

/// <summary>
/// Builds the <see cref="ThemePayload"/> pushed to skin-rendered board items.
/// Reads current theme-keyed brushes from the app's <c>ThemeDictionaries</c>
/// first and falls back to the root resources.
/// </summary>
internal static class SkinThemeProvider
{
    public static ThemePayload BuildCurrent(ResolvedTheme theme = ResolvedTheme.Dark)
    {
        var isDark = theme == ResolvedTheme.Dark;
        // The builder asks for colours by key; a null from the reader leaves that key to the
        // builder's own default.
        return ThemePayloadBuilder.Build(isDark, key => TryReadBrushHex(key, isDark));
    }

    private static string? TryReadBrushHex(string brushKey, bool isDark)
    {
        var resources = Application.Current?.Resources;
        if (resources is null) return null;

        var scope = isDark ? "Dark" : "Light";
        // The "Dark" or "Light" theme bucket wins over a root-level brush with the same key, so
        // per-theme overrides take effect.
        if (resources.ThemeDictionaries.TryGetValue(scope, out var bucket)
            && bucket is ResourceDictionary themeBucket
            && themeBucket.TryGetValue(brushKey, out var val)
            && val is SolidColorBrush scb)
        {
            return FormatHex(scb.Color);
        }

        // Only a SolidColorBrush yields a colour; gradient or other brushes under the key count as
        // missing.
        if (resources.TryGetValue(brushKey, out var raw)
            && raw is SolidColorBrush fall)
        {
            return FormatHex(fall.Color);
        }

        return null;
    }

    /// <summary>
    /// Alpha is dropped: a brush of 80FF0000 formats as "#FF0000".
    /// </summary>
    private static string FormatHex(Windows.UI.Color color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
