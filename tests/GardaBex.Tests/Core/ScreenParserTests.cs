using GardaBex.Core.ModelPicker;
using GardaBex.Core.Usage;

namespace GardaBex.Tests.Core;

/// <summary>The /model and /usage screens as their decoded text reaches the parsers.</summary>
public sealed class ScreenParserTests
{
    /// <summary>
    /// Two frames of the picker: the cursor on Opus with its effort row, then moved to Haiku,
    /// which has none.
    /// </summary>
    private const string ModelScreen = """
        > /model
        Select model
        Switch between Claude models.

        ❯ 1. Opus ✔     Opus 4.7 · Most capable for complex work
          2. Sonnet     Sonnet 4.6 · Best for everyday tasks
          3. Haiku      Haiku 4.5 · Fastest for quick answers

        ○ Low
        ○ Medium
        ◉ High effort (default)

          1. Opus ✔     Opus 4.7 · Most capable for complex work
          2. Sonnet     Sonnet 4.6 · Best for everyday tasks
        ❯ 3. Haiku      Haiku 4.5 · Fastest for quick answers

        ○ Effort not supported for Haiku
        """;

    [Fact]
    public void Model_picker_screen_gives_each_model_with_its_effort_levels()
    {
        var result = ModelPickerParser.Parse(ModelScreen);

        Assert.NotNull(result);
        Assert.Equal(
            [
                ("opus", "Opus 4.7", "Opus 4.7 · Most capable for complex work", true, "low,medium,high", "high"),
                ("sonnet", "Sonnet 4.6", "Sonnet 4.6 · Best for everyday tasks", true, "", null),
                ("haiku", "Haiku 4.5", "Haiku 4.5 · Fastest for quick answers", false, "", null),
            ],
            result.Models.Select(m => (m.Alias, m.DisplayName, m.Description, m.SupportsEffort, string.Join(",", m.EffortLevels!), m.DefaultEffort)));
        Assert.Equal(["low", "medium", "high"], result.EffortLevels);
        Assert.Equal(("opus", "high", true, null), (result.RecommendedModelAlias, result.RecommendedEffortLevel, result.Succeeded, result.FailureReason));
        Assert.Equal([true, false, null], new[] { "claude-opus-4-7", "haiku", "gpt" }.Select(result.TryGetSupportsEffort));
        Assert.Null(ModelPickerParser.Parse("> /model\nLoading…"));
        // Two rows whose names start with the same word share an alias.
        Assert.Equal(["opus", "opus"], ModelPickerParser.Parse("""
            Select model
            ❯ 1. Opus       Opus 4.7 · Most capable for complex work
              2. Opus Plan  Opus 4.7 in plan mode, else Sonnet 4.6
            ○ Low
            """)!.Models.Select(m => m.Alias));
    }

    [Fact]
    public void Usage_screen_gives_both_percentages_and_reset_times()
    {
        var now = new DateTimeOffset(2025, 6, 10, 12, 0, 0, TimeSpan.Zero);
        string[] rows =
        [
            "Current session  42% used",
            "Resets 9pm (Europe/London)",
            "Current week (all models)",
            "██▌  7% used",
            "Resets Jun 14, 8:30am (Europe/London)",
        ];

        var snapshot = UsageOverlayParser.Parse(rows, now);

        var bst = TimeSpan.FromHours(1);
        Assert.Equal(new UsageSnapshot(0.42, 0.07, new(2025, 6, 10, 21, 0, 0, bst), new(2025, 6, 14, 8, 30, 0, bst), false, now), snapshot);
    }

    [Theory]
    [InlineData("Resets 9am (Europe/London)", "2025-06-11T09:00:00+01:00")]
    [InlineData("Resets 1:15pm (No/Such_Zone)", "2025-06-10T13:15:00+00:00")]
    [InlineData("Resets Jun 5, 8pm (UTC)", "2025-06-05T20:00:00+00:00")]
    [InlineData("Resets May 30, 8pm (UTC)", "2026-05-30T20:00:00+00:00")]
    [InlineData("Resets soon (UTC)", null)]
    [InlineData("no reset line", null)]
    public void Reset_text_is_read_against_now(string resetRow, string? expected)
    {
        var now = new DateTimeOffset(2025, 6, 10, 12, 0, 0, TimeSpan.Zero);

        var snapshot = UsageOverlayParser.Parse(["Current session 5% used", resetRow, "Current week (all models) 9% used Resets 9pm (UTC)"], now);

        Assert.Equal(expected is null ? null : DateTimeOffset.Parse(expected), snapshot?.SessionResetAt);
        if (expected is null) Assert.Null(snapshot);
    }
}
