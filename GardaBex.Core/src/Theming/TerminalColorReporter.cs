/*
 * Classifies a hex background color as light or dark by weighted RGB luminance and maps the result
 * to one of two fixed foreground;background strings. Blank or malformed input scores zero and so
 * counts as dark.
 */
using System;
using System.Globalization;
using System.Linq;

namespace GardaBex.Core.Theming;

public static class TerminalColorReporter
{
    private const string LightColorFgBg = "0;15";
    private const string DarkColorFgBg = "15;0";
    private const double LightnessThreshold = 0.5;

    public static string ColorFgBg(string backgroundHex)
    {
        return IsLight(backgroundHex) ? LightColorFgBg : DarkColorFgBg;
    }

    public static bool IsLight(string hex)
    {
        return RelativeLuminance(hex) > LightnessThreshold;
    }

    private static double RelativeLuminance(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return 0;

        var value = hex.Trim();
        if (value.StartsWith('#'))
            value = value[1..];

        // Three-digit shorthand doubles each digit, so "#abc" becomes "aabbcc" before parsing.
        if (value.Length is 3)
            value = string.Concat(value[0], value[0], value[1], value[1], value[2], value[2]);

        if (value.Length is not 6 || !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return 0;

        var r = (rgb >> 16) & 0xFF;
        var g = (rgb >> 8) & 0xFF;
        var b = rgb & 0xFF;
        // The result falls in 0..1; mid gray 128,128,128 gives about 0.502, which is above the 0.5
        // threshold and counts as light.
        return ((0.299 * r) + (0.587 * g) + (0.114 * b)) / 255.0;
    }
}
