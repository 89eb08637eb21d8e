using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace GardaBex.UI.Controls;

/// <summary>
/// <c>true</c> → Visible; <c>false</c>, null or any non-bool → Collapsed. One-way only.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
