using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using WinColor = Windows.UI.Color;

namespace GardaBex.UI.Converters;

/// <summary>
/// Converts a "#RRGGBB" hex string into a SolidColorBrush, e.g. for the accent strip
/// on each sidebar row. Falls back to a transparent brush when the hex string can't
/// be parsed (e.g. an empty accent before the user picks one).
///
/// Brushes are interned in a static cache keyed by hex string (case-insensitive), so
/// a given hex always resolves to the same Brush instance and repeated converter
/// calls for realised rows don't churn the GC.
/// </summary>
public sealed class HexToBrushConverter : IValueConverter
{
    /// <summary>
    /// The ignore-case comparer makes "#ff0000" and "#FF0000" share one brush. The key is the raw
    /// string, so the first casing seen is the one stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SolidColorBrush> Cache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Created lazily and shared by every unparsable input; an unsynchronised ??= can create a
    /// second instance under a race, which is harmless.
    /// </summary>
    private static SolidColorBrush? s_transparentBrush;

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Non-string values become null via "as" and get the transparent brush.
        SolidColorBrush? brush = TryGetBrush(value as string);
        if (brush is not null)
        {
            return brush;
        }
        s_transparentBrush ??= new SolidColorBrush(WinColor.FromArgb(0, 0, 0, 0));
        return s_transparentBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();

    public static WinColor? TryParseHex(string? hex)
    {
        if (string.IsNullOrEmpty(hex))
        {
            return null;
        }
        // Accept "#RRGGBB" only — no shorthand "#RGB", no alpha "#AARRGGBB". Tile and
        // sidebar surfaces don't have any need for translucency from this binding.
        if (hex.Length != 7 || hex[0] != '#')
        {
            return null;
        }
        // Each pair is parsed separately, e.g. "#1A2B3C" gives r=0x1A, g=0x2B, b=0x3C with alpha
        // forced to 0xFF.
        if (!byte.TryParse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r)) return null;
        if (!byte.TryParse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g)) return null;
        if (!byte.TryParse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b)) return null;
        return WinColor.FromArgb(0xFF, r, g, b);
    }

    public static SolidColorBrush? TryGetBrush(string? hex)
    {
        if (TryParseHex(hex) is not WinColor color)
        {
            return null;
        }
        // Non-null here because TryParseHex returned a colour.
        string key = hex!;
        if (Cache.TryGetValue(key, out SolidColorBrush? cached))
        {
            return cached;
        }
        SolidColorBrush brush = new(color);
        // Check-then-set is not atomic: concurrent first calls may each create a brush, and the
        // last write wins the cache slot.
        Cache[key] = brush;
        return brush;
    }
}
