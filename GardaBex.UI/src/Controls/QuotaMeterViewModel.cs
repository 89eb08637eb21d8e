using CommunityToolkit.Mvvm.ComponentModel;

namespace GardaBex.UI.Controls;

/// <summary>
/// Bindable state for one <see cref="QuotaMeter"/>: the board's session and week usage
/// meters and each card's context meter. Every member mirrors the dependency property of
/// the same name on the control, with the same defaults (warning 0.75, critical 0.90).
/// The values change after construction (each usage snapshot updates them), so they notify.
/// </summary>
public sealed partial class QuotaMeterViewModel : ObservableObject
{
    /// <summary>0..1 fill fraction; values outside the range are clamped by the control.</summary>
    [ObservableProperty]
    private double _percent;

    /// <summary>Right-aligned hint, e.g. "47 %".</summary>
    [ObservableProperty]
    private string _trailingText = string.Empty;

    /// <summary>Dimmed second line, e.g. "Resets in 2 hours".</summary>
    [ObservableProperty]
    private string _subtitle = string.Empty;

    /// <summary>True while the underlying reading is stale; the control fades to 50 %.</summary>
    [ObservableProperty]
    private bool _isStale;

    /// <summary>True until the first reading arrives; the control shows a spinner instead of the trailing text.</summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>Fraction at or above which the fill uses the warning brush.</summary>
    [ObservableProperty]
    private double _warningPercent = 0.75;

    /// <summary>Fraction at or above which the fill uses the critical brush.</summary>
    [ObservableProperty]
    private double _criticalPercent = 0.90;

    /// <summary>Right-aligned second line, e.g. "Updated 14:05"; empty hides it.</summary>
    [ObservableProperty]
    private string _lastCheck = string.Empty;
}
