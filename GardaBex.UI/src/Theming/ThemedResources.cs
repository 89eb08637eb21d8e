/*
 * Resolves a brush by key for an element's current theme, trying that theme's dictionary in the
 * app resources, then the top-level app resources, and returning a new gray brush when neither
 * holds a brush under the key.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace GardaBex.UI.Theming;

internal static class ThemedResources
{
    public static Microsoft.UI.Xaml.Media.Brush FindBrush(FrameworkElement element, string key)
    {
        // Anything other than Light selects the Dark dictionary.
        var activeTheme = element.ActualTheme == ElementTheme.Light ? "Light" : "Dark";

        if (Application.Current?.Resources.ThemeDictionaries.TryGetValue(activeTheme, out var themeDictObj) == true
            && themeDictObj is ResourceDictionary themeDict
            && themeDict.TryGetValue(key, out var themedValue)
            && themedValue is Microsoft.UI.Xaml.Media.Brush themedBrush)
            return themedBrush;

        if (Application.Current?.Resources.TryGetValue(key, out var fallback) == true
            && fallback is Microsoft.UI.Xaml.Media.Brush fallbackBrush)
            return fallbackBrush;

        return new SolidColorBrush(Microsoft.UI.Colors.Gray);
    }
}
