using System.Text;
using System.Text.RegularExpressions;

namespace GardaBex.UI.Internal;

/// <summary>
/// Turns raw probe PTY output into plain text for text-presence scans and parsing:
/// UTF-8 decode, then ANSI escape sequences removed.
/// </summary>
internal static class ProbeAnsiHelpers
{
    private static readonly Regex CursorForwardPattern = new(@"\x1b\[(\d*)C", RegexOptions.Compiled);
    private static readonly Regex AnsiPattern = new(@"\x1b\[[0-9;?]*[A-Za-z]|\x1b\][^\x07]*\x07|\x1b[^[\]]", RegexOptions.Compiled);

    /// <summary>
    /// Decodes <paramref name="bytes"/> as UTF-8 and strips ANSI sequences. Cursor-forward moves
    /// become that many spaces ("\x1b[3C" gives three), because the TUI separates words with
    /// them; every other CSI, OSC or two-byte escape is dropped.
    /// </summary>
    public static string DecodeBytes(byte[] bytes)
    {
        var text = Encoding.UTF8.GetString(bytes);
        text = CursorForwardPattern.Replace(text, m =>
            new string(' ', m.Groups[1].Length > 0 ? int.Parse(m.Groups[1].Value) : 1));
        return AnsiPattern.Replace(text, string.Empty);
    }
}
