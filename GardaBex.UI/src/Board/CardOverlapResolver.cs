namespace GardaBex.UI.Board;

/// <summary>
/// Snapshot of a card's bounding box for overlap arithmetic.
/// Conceptually a Win32 <c>RECT</c>; named to avoid colliding with the SDK type.
/// </summary>
public readonly record struct CardRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>
    /// True iff this rect's interior region intersects <paramref name="other"/>'s interior.
    /// Edge/corner touching (zero-area intersection) is NOT an overlap, so snapping a
    /// dragged card flush against a neighbour's edge is allowed and stable.
    /// </summary>
    public bool Overlaps(CardRect other)
        => X < other.Right && Right > other.X && Y < other.Bottom && Bottom > other.Y;
}

/// <summary>
/// Pure-function card-overlap math for the GardaBex canvas.
/// Owns no state; every method takes its inputs and returns its outputs.
/// </summary>
public static class CardOverlapResolver
{
    public const int DefaultMaxIterations = 4;

    /// <summary>
    /// Try to place a dragged card at <paramref name="proposedX"/>/<paramref name="proposedY"/>.
    /// If the proposal overlaps any obstacle, push the card along the dominant-axis displacement
    /// vector (parallel slide) until clear or until <paramref name="maxIterations"/> exhausted.
    /// On exhaust, returns <paramref name="previousX"/> and <paramref name="previousY"/>
    /// (the card sits where it was, rather than drifting unboundedly).
    /// </summary>
    public static (double X, double Y) ResolveDrag(
        double proposedX,
        double proposedY,
        double previousX,
        double previousY,
        double width,
        double height,
        IReadOnlyList<CardRect> obstacles,
        int maxIterations = DefaultMaxIterations)
    {
        ArgumentNullException.ThrowIfNull(obstacles);

        if (obstacles.Count == 0)
        {
            return (proposedX, proposedY);
        }

        var deltaX = proposedX - previousX;
        var deltaY = proposedY - previousY;
        // A zero move has no direction to push along, so the previous position is kept even if it
        // overlaps.
        if (deltaX == 0 && deltaY == 0)
        {
            return (previousX, previousY);
        }

        var cursorX = proposedX;
        var cursorY = proposedY;

        for (var iter = 0; iter < maxIterations; iter++)
        {
            var probe = new CardRect(cursorX, cursorY, width, height);
            var blocker = FindBlocker(probe, obstacles);
            if (blocker is null)
            {
                return (cursorX, cursorY);
            }

            var b = blocker.Value;
            // The card snaps flush against the blocker's near edge on the dominant axis. For
            // example, moving right with width 100 into a blocker at X 250 puts the card at X 150.
            if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                // On a tie between the axes, the vertical push wins because deltaY is non-zero
                // there.
                cursorX = deltaX > 0 ? b.X - width : b.Right;
            }
            else if (deltaY > 0)
            {
                cursorY = b.Y - height;
            }
            else if (deltaY < 0)
            {
                cursorY = b.Bottom;
            }
            else
            {
                // This branch only runs when deltaY is 0, meaning a purely horizontal move that
                // the first test did not catch.
                cursorX = deltaX > 0 ? b.X - width : b.Right;
            }
        }

        // Snapped positions are not clamped to the canvas. After maxIterations pushes that still
        // collide, the move is abandoned.
        return (previousX, previousY);
    }

    /// <summary>
    /// Returns the first obstacle that overlaps <paramref name="rect"/>, or <c>null</c> if none.
    /// </summary>
    public static CardRect? FindBlocker(CardRect rect, IReadOnlyList<CardRect> obstacles)
    {
        ArgumentNullException.ThrowIfNull(obstacles);

        foreach (var o in obstacles)
        {
            if (rect.Overlaps(o))
            {
                return o;
            }
        }
        return null;
    }

    /// <summary>
    /// Scan starting at <paramref name="origin"/> for the first
    /// collision-free slot. Cells step by <c>width + spacing</c> horizontally and
    /// <c>height + spacing</c> vertically; rows wrap to the left margin when the
    /// cursor would exit the canvas width. If no slot is found within the scan,
    /// returns <paramref name="origin"/> unchanged.
    /// Origin is clamped to canvas bounds before scanning.
    /// </summary>
    public static (double X, double Y) FirstFreeSpiralSlot(
        (double X, double Y) origin,
        double width,
        double height,
        double spacing,
        double canvasWidth,
        double canvasHeight,
        IReadOnlyList<CardRect> obstacles)
    {
        ArgumentNullException.ThrowIfNull(obstacles);

        var stepX = width + spacing;
        var stepY = height + spacing;

        // When the canvas is smaller than a card, Max against 0 wins, so the start is 0.
        var startX = Math.Max(0, Math.Min(origin.X, canvasWidth - width));
        var startY = Math.Max(0, Math.Min(origin.Y, canvasHeight - height));

        for (var y = startY; y + height <= canvasHeight; y += stepY)
        {
            // Only the first row starts at origin X, and later rows wrap to the left edge. Slots
            // above startY are scanned afterwards by the wrap-around pass below.
            for (var x = (y == startY ? startX : 0.0); x + width <= canvasWidth; x += stepX)
            {
                if (FindBlocker(new CardRect(x, y, width, height), obstacles) is null)
                {
                    return (x, y);
                }
            }
        }

        // Wrap around to the top-left so space above or left of the start is also considered.
        for (var y = 0.0; y + height <= canvasHeight; y += stepY)
        {
            for (var x = 0.0; x + width <= canvasWidth; x += stepX)
            {
                if (FindBlocker(new CardRect(x, y, width, height), obstacles) is null)
                {
                    return (x, y);
                }
            }
        }

        // No free slot found within canvas — return origin unchanged.
        return origin;
    }

    /// <summary>
    /// Re-flow cards after a size change. Each card is processed oldest-first;
    /// the first card keeps its (clamped) position, but every subsequent card whose
    /// rect would overlap an already-placed rect is moved to the first
    /// free slot from <see cref="FirstFreeSpiralSlot"/>. Returns one tuple per input
    /// card.
    /// </summary>
    public static IReadOnlyList<(Guid SessionId, double X, double Y)> ReflowAfterSizeChange(
        IReadOnlyList<(Guid SessionId, double X, double Y)> cardsOldestFirst,
        double newWidth,
        double newHeight,
        double canvasWidth,
        double canvasHeight,
        double spacing)
    {
        ArgumentNullException.ThrowIfNull(cardsOldestFirst);

        var placed = new List<CardRect>(cardsOldestFirst.Count);
        var result = new (Guid, double, double)[cardsOldestFirst.Count];

        for (var i = 0; i < cardsOldestFirst.Count; i++)
        {
            var (sid, lx, ly) = cardsOldestFirst[i];

            // The inner Max keeps the upper bound at 0 or more, so a card larger than the canvas
            // is pinned to 0 rather than going negative.
            var clampedX = Math.Max(0, Math.Min(lx, Math.Max(0, canvasWidth - newWidth)));
            var clampedY = Math.Max(0, Math.Min(ly, Math.Max(0, canvasHeight - newHeight)));

            // Cards are checked only against those already placed, so older cards keep priority
            // and later ones move.
            if (FindBlocker(new CardRect(clampedX, clampedY, newWidth, newHeight), placed) is not null)
            {
                var slot = FirstFreeSpiralSlot(
                    (clampedX, clampedY),
                    newWidth,
                    newHeight,
                    spacing,
                    canvasWidth,
                    canvasHeight,
                    placed);
                clampedX = slot.X;
                clampedY = slot.Y;
            }

            placed.Add(new CardRect(clampedX, clampedY, newWidth, newHeight));
            result[i] = (sid, clampedX, clampedY);
        }

        return result;
    }
}
