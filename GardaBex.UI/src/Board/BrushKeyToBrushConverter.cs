using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace GardaBex.UI.Board;

/// <summary>
/// IValueConverter that resolves a `Microsoft.UI.Xaml.Media.Brush` from
/// `Application.Current.Resources` by string key.
///
/// Behavior:
///   - <c>null</c> value  → transparent SolidColorBrush.
///   - empty string value  → transparent SolidColorBrush.
///   - non-existent key   → transparent SolidColorBrush.
///   - existing key        → the brush resource from Application.Current.Resources.
///
/// ConvertBack is not supported — the converter is one-way only.
/// </summary>
public sealed class BrushKeyToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string key && !string.IsNullOrEmpty(key))
        {
            // Comparing against true makes a null Application.Current fall through to the
            // transparent default.
            if (Application.Current?.Resources.TryGetValue(key, out var resource) == true)
            {
                if (resource is Brush brush)
                {
                    return brush;
                }
            }
        }
        // Covers a null or empty key, a missing resource, a missing Application and a resource
        // that is not a Brush, so a binding always receives a usable brush.
        return new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // Bindings using this converter must be one-way; a two-way binding would throw here.
        throw new NotSupportedException();
    }
}
