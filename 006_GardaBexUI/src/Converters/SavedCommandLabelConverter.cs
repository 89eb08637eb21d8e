using GardaBex.Persistence.Models;
using Microsoft.UI.Xaml.Data;

namespace GardaBex.UI.Converters;

/// <summary>
/// The label of a saved shell command in the picker: its title, or the command text itself
/// when the title is blank (the title is optional and stored as null when left empty).
/// Anything that is not a <see cref="SavedShellCommand"/> gives an empty string. One-way only.
/// </summary>
public sealed class SavedCommandLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is SavedShellCommand cmd
            ? string.IsNullOrWhiteSpace(cmd.Title) ? cmd.Command : cmd.Title
            : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
