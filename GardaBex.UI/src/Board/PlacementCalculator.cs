namespace GardaBex.UI.Board;

/// <summary>
/// Pure static helper for grid-snap placement of new tiles on the Board canvas.
/// </summary>
/// <remarks>
/// <para>
/// - The result rect does not intersect any rect in <c>occupied</c>; when no free slot exists
///   within the canvas width, the search continues in further rows below.
/// - Pure, no UI dependency — accepts simple <see cref="Windows.Foundation.Point"/>,
///   <see cref="Windows.Foundation.Size"/>, and <see cref="Windows.Foundation.Rect"/>
///   values, no Grid/TextBox/Button references.
/// </para>
/// </remarks>
public static class PlacementCalculator
{
    /// <summary>
    /// Next free slot for a tile of <paramref name="cardSize"/>, searching from
    /// (<paramref name="gutter"/>, <paramref name="gutter"/>) in row-major order with
    /// step (cardSize + gutter) in both directions; wraps downward when the row exceeds
    /// the canvas width.
    /// </summary>
    /// <param name="occupied">Existing tile rects on the canvas (in canvas coordinates).</param>
    /// <param name="canvasSize">Visible canvas area. Wrapping uses this width as the row limit.</param>
    /// <param name="cardSize">Width/height of the new tile (e.g. <c>240×180</c>).</param>
    /// <param name="gutter">Spacing between tiles (e.g. <c>16</c>).</param>
    /// <returns>Top-left corner of a free slot. May exceed <paramref name="canvasSize"/> if no free space was found inside.</returns>
    public static Windows.Foundation.Point NextSlot(
        IReadOnlyCollection<Windows.Foundation.Rect> occupied,
        Windows.Foundation.Size canvasSize,
        Windows.Foundation.Size cardSize,
        double gutter)
    {
        // The search starts one gutter in from the top-left, so the first tile on an empty canvas
        // lands at (16,16) with the example gutter.
        double x = gutter;
        double y = gutter;
        // The loop ends only when a candidate is free. Occupied is finite and y keeps growing, so
        // a row below every occupied rect is eventually reached.
        while (true)
        {
            var candidate = new Windows.Foundation.Rect(x, y, cardSize.Width, cardSize.Height);
            // This scans every occupied rect for each candidate, so the cost is slots tried times
            // tiles.
            var collides = occupied.Any(r => Overlaps(r, candidate));
            if (!collides)
                return new Windows.Foundation.Point(x, y);

            // Step right by (cardSize + gutter); wrap to next row if we exceed canvas width.
            x += cardSize.Width + gutter;
            // With canvas width 1000, card 240 and gutter 16, the x values tried are 16, 272, 528
            // and 784 (784+240 fits), and then 1040 wraps. If the canvas is narrower than one
            // card, each row holds only the x=gutter slot, and the search moves down forever until
            // it finds a free row.
            if (x + cardSize.Width > canvasSize.Width)
            {
                x = gutter;
                y += cardSize.Height + gutter;
            }
        }
    }

    /// <summary>
    /// The comparisons are strict, so rects that only touch at an edge do not overlap. A tile
    /// placed flush against another, with a zero gutter, still counts as free.
    /// </summary>
    private static bool Overlaps(Windows.Foundation.Rect a, Windows.Foundation.Rect b)
        => a.X < b.X + b.Width && a.X + a.Width > b.X
        && a.Y < b.Y + b.Height && a.Y + a.Height > b.Y;
}
