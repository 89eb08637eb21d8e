using GardaBex.Core;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace GardaBex.UI.Board;

/// <summary>
/// Maps SessionStatus enum → brush for pill / list-item backgrounds, looked up
/// from the application resources. Falls back to a transparent brush.
/// </summary>
public sealed class StatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Running shares the Starting colour; unknown enum values and non-status inputs such
        // as null all fall back to the Stopped key.
        var key = value is SessionStatus s ? s switch
        {
            SessionStatus.Stopped    => "StatusStoppedBrush",
            SessionStatus.Starting   => "StatusStartingBrush",
            SessionStatus.Running    => "StatusStartingBrush",
            SessionStatus.Working    => "StatusWorkingBrush",
            SessionStatus.Waiting    => "StatusWaitingBrush",
            SessionStatus.WaitingForPermission => "StatusPermissionBrush",
            SessionStatus.Errored    => "StatusErroredBrush",
            _ => "StatusStoppedBrush",
        } : "StatusStoppedBrush";

        // A missing resource, a non-Brush value under the key, or no running Application all end
        // in the transparent fallback rather than an exception.
        if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue(key, out var b) == true
            && b is Brush brush)
        {
            return brush;
        }
        return new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    }

    /// <summary>
    /// One-way only: a binding that tries to write back throws NotSupportedException.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
