using Microsoft.UI.Xaml.Data;

namespace GardaBex.UI.Controls;

/// <summary>
/// A row's IsDisabled flag → its opacity: disabled rows are dimmed to 0.5 so they read as
/// unavailable but stay legible; anything else is fully opaque. One-way only.
/// </summary>
public sealed class BoolToRowOpacityConverter : IValueConverter
{
    private const double DisabledOpacity = 0.5;

    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? DisabledOpacity : 1.0;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
