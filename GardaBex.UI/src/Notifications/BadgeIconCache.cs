/*
 * Builds and caches the small taskbar-overlay icons that show an unseen-finish count.
 * GetIconForCount clamps the count to a key from 1 to 10. On first use of a key, CreateBadge draws
 * the badge with GDI into a 32-bit DIB, sets each pixel's alpha by hand and wraps the bitmap in an
 * icon handle; later calls return that same handle. The cache owns every handle it hands out:
 * Dispose destroys them all and empties the dictionary, and a later call builds fresh ones.
 */
using System.Runtime.InteropServices;

namespace GardaBex.UI.Notifications;

/// <summary>
/// <see cref="IBadgeIconCache"/> drawn with GDI: a red disc with the count in white ("9+" above
/// nine), at the small-icon size, built once per count and kept until <see cref="Dispose"/>
/// destroys the icons.
/// </summary>
public sealed class BadgeIconCache : IBadgeIconCache, IDisposable
{
    private const int SM_CXSMICON = 49;
    private const int NULL_PEN = 8;
    private const int TRANSPARENT = 1;
    private const int FW_BOLD = 700;
    private const uint ANTIALIASED_QUALITY = 4;
    private const uint DT_CENTER = 0x1;
    private const uint DT_VCENTER = 0x4;
    private const uint DT_SINGLELINE = 0x20;
    private const uint DT_NOPREFIX = 0x800;
    /// <summary>COLORREF (0x00BBGGRR) of the disc.</summary>
    private const uint DiscColor = 0x001C2BC4;
    private const uint TextColor = 0x00FFFFFF;
    /// <summary>Counts above nine share the "9+" icon.</summary>
    private const int MaxShownCount = 10;

    /// <summary>
    /// Keyed by the clamped count, so it holds at most ten icons; each value is an icon handle
    /// owned by this cache.
    /// </summary>
    private readonly Dictionary<int, nint> _icons = new();

    /// <inheritdoc />
    public nint GetIconForCount(int count)
    {
        // Counts below one map to key 1 and counts above nine to key 10, so 0 gives the "1" icon
        // and 15 gives the "9+" icon.
        var key = Math.Clamp(count, 1, MaxShownCount);
        if (!_icons.TryGetValue(key, out var icon))
        {
            // Only key 10 uses the fixed "9+" text; keys 1 to 9 draw their own digit.
            icon = CreateBadge(key == MaxShownCount ? "9+" : key.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _icons[key] = icon;
        }
        return icon;
    }

    public void Dispose()
    {
        foreach (var icon in _icons.Values)
        {
            // Each handle is freed here, so any handle given out earlier is no longer valid after
            // Dispose.
            DestroyIcon(icon);
        }
        _icons.Clear();
    }

    /// <summary>
    /// Draws the disc and text into a 32-bit top-down DIB, then makes every drawn pixel opaque
    /// and the rest transparent (GDI leaves the alpha byte at zero), and wraps it in an icon.
    /// </summary>
    private static nint CreateBadge(string text)
    {
        // The system small-icon width sets both sides of the square badge; if the metric comes
        // back zero or less, 16 pixels is used instead.
        var size = GetSystemMetrics(SM_CXSMICON);
        if (size <= 0) size = 16;

        // The negative height makes row 0 the top row; compression stays zero (uncompressed RGB),
        // so each pixel is four bytes in one int.
        var header = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = size,
            biHeight = -size,
            biPlanes = 1,
            biBitCount = 32,
        };

        var screenDc = GetDC(IntPtr.Zero);
        var dc = CreateCompatibleDC(screenDc);
        // The screen DC is needed only to create a compatible memory DC, so it is released at
        // once.
        ReleaseDC(IntPtr.Zero, screenDc);
        // Usage 0 means RGB colours; bits receives the pointer to the pixel memory that the loop
        // below reads and rewrites.
        var color = CreateDIBSection(dc, ref header, 0, out var bits, IntPtr.Zero, 0);
        // Monochrome mask, all zero: the alpha channel of the colour bitmap decides transparency.
        var mask = CreateBitmap(size, size, 1, 1, new byte[(size + 15) / 16 * 2 * size]);
        // The colour bitmap stays selected while drawing and is selected out again below, before
        // it is handed to CreateIconIndirect.
        var oldBitmap = SelectObject(dc, color);

        var brush = CreateSolidBrush(DiscColor);
        var oldBrush = SelectObject(dc, brush);
        // The null pen draws no outline, so the disc shows only the brush colour.
        var oldPen = SelectObject(dc, GetStockObject(NULL_PEN));
        // Ellipse leaves out the right and bottom edges of its box, so the box is one pixel larger
        // than the bitmap to reach the last row and column.
        Ellipse(dc, 0, 0, size + 1, size + 1);

        // A negative height asks for a character height in pixels, three quarters of the badge:
        // size 16 gives 12, size 20 gives 15.
        var font = CreateFontW(-(size * 3 / 4), 0, 0, 0, FW_BOLD, 0, 0, 0, 0, 0, 0, ANTIALIASED_QUALITY, 0, "Segoe UI");
        var oldFont = SelectObject(dc, font);
        // Transparent background mode keeps the text from painting a filled box over the disc.
        SetBkMode(dc, TRANSPARENT);
        SetTextColor(dc, TextColor);
        var rect = new RECT { Left = 0, Top = 0, Right = size, Bottom = size };
        DrawTextW(dc, text, text.Length, ref rect, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
        // GDI may batch drawing calls; flushing makes sure the pixels are in the DIB before the
        // managed copy reads them.
        GdiFlush();

        var pixels = new int[size * size];
        Marshal.Copy(bits, pixels, 0, pixels.Length);
        // Each pixel is read as a little-endian int, so the top byte is alpha: white text
        // 0x00FFFFFF becomes 0xFFFFFFFF, while untouched background 0 stays fully transparent.
        for (var i = 0; i < pixels.Length; i++)
        {
            // The background stays black; the disc and the text are never black.
            pixels[i] = (pixels[i] & 0x00FFFFFF) == 0 ? 0 : pixels[i] | unchecked((int)0xFF000000);
        }
        // Writes the adjusted pixels back into the section memory the colour bitmap uses.
        Marshal.Copy(pixels, 0, bits, pixels.Length);

        // The original objects go back in first because a GDI object cannot be deleted while
        // selected; the stock null pen is never deleted.
        SelectObject(dc, oldFont);
        SelectObject(dc, oldPen);
        SelectObject(dc, oldBrush);
        SelectObject(dc, oldBitmap);
        DeleteObject(font);
        DeleteObject(brush);
        DeleteDC(dc);

        // fIcon true makes an icon rather than a cursor, so the hotspot fields stay zero.
        var info = new ICONINFO { fIcon = true, hbmMask = mask, hbmColor = color };
        var icon = CreateIconIndirect(ref info);
        // CreateIconIndirect copies both bitmaps.
        DeleteObject(mask);
        DeleteObject(color);
        return icon;
    }

    /// <summary>
    /// Field order and sizes must match the native header, since biSize is taken from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool fIcon;
        public uint xHotspot;
        public uint yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DrawTextW(nint hdc, string lpchText, int cchText, ref RECT lprc, uint format);

    [DllImport("user32.dll")]
    private static extern nint CreateIconIndirect(ref ICONINFO piconinfo);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(nint hIcon);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage, out nint ppvBits, nint hSection, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint CreateBitmap(int nWidth, int nHeight, uint nPlanes, uint nBitCount, byte[] lpBits);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    private static extern nint CreateSolidBrush(uint color);

    [DllImport("gdi32.dll")]
    private static extern nint GetStockObject(int i);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Ellipse(nint hdc, int left, int top, int right, int bottom);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(
        int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight,
        uint bItalic, uint bUnderline, uint bStrikeOut, uint iCharSet, uint iOutPrecision,
        uint iClipPrecision, uint iQuality, uint iPitchAndFamily, string pszFaceName);

    [DllImport("gdi32.dll")]
    private static extern int SetBkMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern uint SetTextColor(nint hdc, uint color);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GdiFlush();

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(nint ho);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(nint hdc);
}
