using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace GardaBex.UI.Controls;

/// <summary>
/// Non-empty string → Visible; null or empty → Collapsed, so a validation or hint line
/// disappears while it has nothing to say. One-way only.
/// </summary>
public sealed class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
