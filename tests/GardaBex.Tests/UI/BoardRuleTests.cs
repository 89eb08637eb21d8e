/*
 * Table tests for pure board helpers: sidebar search, dragging a card against blockers, grid
 * placement of a new tile, de-duplicating slot numbers, quota reset text and quick-session naming.
 * Every case feeds values straight in and compares one result, with no UI or files involved.
 */
using System.Globalization;
using GardaBex.UI.Board;
using Windows.Foundation;

namespace GardaBex.Tests.UI;

/// <summary>The board's pure rules: sidebar search, card overlap and placement, slots, quota reset text, quick-session names.</summary>
public sealed class BoardRuleTests
{
    /// <summary>
    /// A blank query matches everything, and the query is trimmed and compared without case against
    /// name and folder. With both name and folder null, a real query matches nothing.
    /// </summary>
    [Theory]
    [InlineData("   ", "build", "/src/app", true)]
    [InlineData(" SRC ", "build", "/home/src/app", true)]
    [InlineData("BUI", "Build", null, true)]
    [InlineData("docs", "build", "/src/app", false)]
    [InlineData("x", null, null, false)]
    public void Sidebar_search_matches_name_or_folder_ignoring_case_and_blank_matches_all(
        string? query, string? name, string? folder, bool matches)
    {
        Assert.Equal(matches, SidebarSearchFilter.Matches(query, name, folder));
    }

    /// <summary>A 100×100 card dragged from (prevX, prevY) to (x, y) among 100×100 cards at y 0 and the given x.</summary>
    [Theory]
    [InlineData(100, 150, 0, 150, new double[] { 250 }, 100, 150)]
    [InlineData(150, 0, 0, 0, new double[] { 250 }, 150, 0)]
    [InlineData(200, 0, 0, 0, new double[] { 250 }, 150, 0)]
    [InlineData(300, 0, 400, 0, new double[] { 250 }, 350, 0)]
    [InlineData(250, -50, 250, -200, new double[] { 250 }, 250, -100)]
    [InlineData(260, 0, 260, 0, new double[] { 250 }, 260, 0)]
    [InlineData(200, 0, -400, 0, new double[] { 250, 100, -50, -200 }, -400, 0)]
    public void Dragged_card_slides_flush_against_a_blocker_or_stays_put_when_it_cannot_clear(
        double x, double y, double prevX, double prevY, double[] obstacleXs, double endX, double endY)
    {
        // All blockers are 100×100 cards at y 0, so only their x varies per row.
        var obstacles = obstacleXs.Select(ox => new CardRect(ox, 0, 100, 100)).ToList();

        // Card at y 150 never meets the blocker at y 0–100; at x 150 its right edge only touches
        // 250. At x 200 it overlaps and slides back to 150. Moving left from 400 it stops at 350,
        // and moving down from -200 it stops at -100. With no move it stays at 260. A drag into a
        // solid wall returns the previous point.
        Assert.Equal((endX, endY), CardOverlapResolver.ResolveDrag(x, y, prevX, prevY, 100, 100, obstacles));
    }

    /// <summary>A 240×180 tile with gutter 16 on a canvas of the given width, other tiles in the first row at the given x.</summary>
    [Theory]
    [InlineData(new double[0], 1000, 16, 16)]
    [InlineData(new double[] { 16 }, 1000, 272, 16)]
    [InlineData(new double[] { 16, 300 }, 1000, 16, 212)]
    [InlineData(new double[] { 16, 272, 528 }, 1100, 784, 16)]
    public void New_tile_takes_the_first_free_grid_slot_wrapping_where_it_would_pass_the_canvas_edge(
        double[] takenXs, double canvasWidth, double x, double y)
    {
        // Grid slots step by 240 + 16 = 256 from x 16, so a tile at 300 blocks both slot 272 and
        // slot 528. On a 1000 canvas the slot at 784 would end at 1024, so placement wraps to the
        // next row, y 16 + 180 + 16 = 212. On a 1100 canvas slot 784 fits.
        var taken = takenXs.Select(tx => new Rect(tx, 16, 240, 180)).ToList();

        Assert.Equal(new Point(x, y), PlacementCalculator.NextSlot(taken, new Size(canvasWidth, 800), new Size(240, 180), 16));
    }

    /// <summary>Slots as space-separated numbers, "-" for none.</summary>
    [Theory]
    [InlineData("1 2 3", "1 2 3")]
    [InlineData("2 2 2", "2 - -")]
    [InlineData("- 1 - 1 3", "- 1 - - 3")]
    public void Only_the_first_session_keeps_a_shared_slot(string slots, string resolved)
    {
        // Ids are fresh Guids, so the first assertion only checks that the input order and ids are
        // kept.
        var sessions = slots.Split(' ').Select(s => (Guid.NewGuid(), s == "-" ? (int?)null : int.Parse(s))).ToList();

        var result = SlotUniquenessResolver.Resolve(sessions);

        Assert.Equal(sessions.Select(s => s.Item1), result.Select(r => r.Id));
        // For "- 1 - 1 3", the second 1 loses its slot while the first keeps it and 3 is
        // untouched.
        Assert.Equal(resolved, string.Join(' ', result.Select(r => r.SlotIndex?.ToString() ?? "-")));
    }

    [Theory]
    [InlineData(null, "Resets: unknown")]
    [InlineData(0.5, "Resets in <1m")]
    [InlineData(59.9, "Resets in 59m")]
    [InlineData(180.0, "Resets in 3h")]
    [InlineData(125.0, "Resets in 2h 5m")]
    [InlineData(2880.0, "Resets in 2d")]
    [InlineData(2879.0, "Resets in 1d 23h")]
    [InlineData(-90.0, "Resets on {0}")]
    public void Quota_reset_reads_as_time_left_or_as_the_local_date_once_past(double? minutesAhead, string text)
    {
        // Now is fixed in UTC, and the expected text below is built from the same reset time in
        // local time, so the test holds in any time zone.
        var now = new DateTimeOffset(2026, 1, 12, 17, 0, 0, TimeSpan.Zero);
        var resetAt = minutesAhead is null ? (DateTimeOffset?)null : now.AddMinutes(minutesAhead.Value);

        // Minutes are truncated (59.9 gives 59m, 0.5 gives <1m), and zero parts are dropped (3h,
        // 2d). 2879 minutes is 47h 59m, which shows as 1d 23h. Only the past case has a {0} for
        // string.Format to fill.
        Assert.Equal(string.Format(text, resetAt?.ToLocalTime().ToString("dd.MM.yyyy, HH:mm", CultureInfo.InvariantCulture)),
            QuotaResetFormatter.FormatResetRelative(resetAt, now));
    }

    [Theory]
    [InlineData("Quicksession 1")]
    [InlineData("Quicksession 4", "Quicksession 1", "Quicksession 3", "work")]
    [InlineData("Quicksession 1", "Old Quicksession 3 backup", "quicksession 2", "Quicksession 2 ", "Quicksession -1")]
    [InlineData("Quicksession 3", "Quicksession 99999999999", "Quicksession 2")]
    public void Quick_session_takes_the_number_after_the_highest_exact_match(string next, params string[] names)
    {
        // Only names exactly "Quicksession" plus a positive number count. So "work", the lowercase
        // name, the one with a trailing space, the one with prefix text and "-1" are ignored. The
        // eleven-digit number is also skipped, leaving 2 as the highest and 3 as the result.
        Assert.Equal(next, QuicksessionNameAllocator.Next(names));
    }
}
