namespace GardaBex.UI.Controls;

/// <summary>
/// Pure mapping from a fillPercent (0..1) plus two thresholds to the resource
/// key that <see cref="QuotaMeter"/> binds <c>FillBorder.Background</c> to at
/// runtime. Lives as a static helper so the unit tests can pin the boundary
/// behaviour without instantiating the UserControl.
///
/// The keys reference app.xaml entries:
///   QuotaMeterNeutralBrush  -> default
///   StatusStartingBrush     -> at or above <paramref name="warningPercent"/>
///   StatusErroredBrush      -> at or above <paramref name="criticalPercent"/>
///
/// Defaults on the meter: warning=0.75, critical=0.90.
/// </summary>
public static class BandToBrushConverter
{
    public const string NeutralKey = "QuotaMeterNeutralBrush";
    public const string WarningKey = "StatusStartingBrush";
    public const string CriticalKey = "StatusErroredBrush";

    /// <summary>
    /// Resource key for the supplied <paramref name="percent"/>. Critical wins
    /// over warning when both thresholds are satisfied (a 95 % reading
    /// trivially clears 75 %, but we don't want a regression where someone
    /// swaps the order). A NaN percent falls back to neutral.
    /// </summary>
    public static string GetBrushKey(double percent, double warningPercent, double criticalPercent)
    {
        // Comparisons with NaN are always false, so a NaN percent falls through to neutral. If
        // critical is set below warning, critical still takes precedence.
        if (percent >= criticalPercent)
        {
            return CriticalKey;
        }
        // Inclusive bound: with the default warning of 0.75, exactly 0.75 is already warning.
        if (percent >= warningPercent)
        {
            return WarningKey;
        }
        return NeutralKey;
    }
}
