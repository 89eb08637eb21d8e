using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace GardaBex.UI.Controls;

/// <summary>
/// An int greater than zero → Visible; zero, negative or non-int → Collapsed, e.g. a
/// session-count badge that shows only when something is counted. One-way only.
/// </summary>
public sealed class IntPositiveToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is int n && n > 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
