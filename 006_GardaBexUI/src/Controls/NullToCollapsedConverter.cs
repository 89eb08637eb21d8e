using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace GardaBex.UI.Controls;

/// <summary>
/// null → Collapsed; any other value → Visible, e.g. an optional meter that exists only
/// once its data does. One-way only.
/// </summary>
public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
