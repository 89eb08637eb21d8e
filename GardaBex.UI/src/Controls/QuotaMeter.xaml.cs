using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace GardaBex.UI.Controls;

/// <summary>
/// Reusable slim progress bar that replaces the segmented-pill rendering used
/// by every "5-Hour Window" / "Weekly Window" / "OpenAI · 5-Hour Window" meter
/// on the Subscription and Usage tabs.
///
/// Bindings:
///   <see cref="Label"/>          primary label (e.g. "5-Hour Window · 47 %")
///   <see cref="Subtitle"/>       dimmed second line (e.g. "Resets in 2 hours")
///   <see cref="Percent"/>        0..1 fill fraction
///   <see cref="TrailingText"/>   right-aligned hint (e.g. "47 % window left")
///   <see cref="WarningPercent"/> default 0.75
///   <see cref="CriticalPercent"/> default 0.90
///   <see cref="IsStale"/>        50 % opacity when true
///
/// The fill is rendered as a child <see cref="Border"/> whose Width is set
/// in code-behind from the track's ActualWidth × Percent. The fill brush
/// is selected from the band key (see <see cref="BandToBrushConverter"/>)
/// and looked up via TryGetValue at runtime so we never bake hex values
/// into the .cs file.
///
/// The stale state drives a 200 ms opacity animation on the host grid.
/// </summary>
public sealed partial class QuotaMeter : UserControl
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(QuotaMeter), new PropertyMetadata(string.Empty, OnLabelChanged));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(QuotaMeter), new PropertyMetadata(string.Empty, OnSubtitleChanged));

    public static readonly DependencyProperty PercentProperty = DependencyProperty.Register(
        nameof(Percent), typeof(double), typeof(QuotaMeter), new PropertyMetadata(0.0, OnPercentChanged));

    public static readonly DependencyProperty TrailingTextProperty = DependencyProperty.Register(
        nameof(TrailingText), typeof(string), typeof(QuotaMeter), new PropertyMetadata(string.Empty, OnTrailingTextChanged));

    public static readonly DependencyProperty WarningPercentProperty = DependencyProperty.Register(
        nameof(WarningPercent), typeof(double), typeof(QuotaMeter), new PropertyMetadata(0.75, OnThresholdChanged));

    public static readonly DependencyProperty CriticalPercentProperty = DependencyProperty.Register(
        nameof(CriticalPercent), typeof(double), typeof(QuotaMeter), new PropertyMetadata(0.90, OnThresholdChanged));

    public static readonly DependencyProperty IsStaleProperty = DependencyProperty.Register(
        nameof(IsStale), typeof(bool), typeof(QuotaMeter), new PropertyMetadata(false, OnIsStaleChanged));

    /// <summary>
    /// Unlike IsStale, this swaps the trailing text for the spinner instead of changing opacity.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
        nameof(IsLoading), typeof(bool), typeof(QuotaMeter), new PropertyMetadata(false, OnIsLoadingChanged));

    public static readonly DependencyProperty LastCheckProperty = DependencyProperty.Register(
        nameof(LastCheck), typeof(string), typeof(QuotaMeter), new PropertyMetadata(string.Empty, OnLastCheckChanged));

    public QuotaMeter()
    {
        InitializeComponent();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public double Percent
    {
        get => (double)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public string TrailingText
    {
        get => (string)GetValue(TrailingTextProperty);
        set => SetValue(TrailingTextProperty, value);
    }

    public double WarningPercent
    {
        get => (double)GetValue(WarningPercentProperty);
        set => SetValue(WarningPercentProperty, value);
    }

    public double CriticalPercent
    {
        get => (double)GetValue(CriticalPercentProperty);
        set => SetValue(CriticalPercentProperty, value);
    }

    /// <summary>
    /// Drives a 50 % opacity wash on the host grid via a 200 ms
    /// animation. Used to grey-out the meter while the underlying
    /// snapshot is stale; flipping it back to <c>false</c> restores full
    /// opacity.
    /// </summary>
    public bool IsStale
    {
        get => (bool)GetValue(IsStaleProperty);
        set => SetValue(IsStaleProperty, value);
    }

    /// <summary>
    /// Toggles the <see cref="ProgressRing"/> at the bar's right edge.
    /// While set, the right-aligned <see cref="TrailingText"/> is hidden
    /// so the two don't overlap.
    /// </summary>
    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public string LastCheck
    {
        get => (string)GetValue(LastCheckProperty);
        set => SetValue(LastCheckProperty, value);
    }

    private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is QuotaMeter m)
        {
            m.LabelBlock.Text = (string)e.NewValue;
        }
    }

    private static void OnSubtitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is QuotaMeter m)
        {
            m.SubtitleBlock.Text = (string)e.NewValue;
        }
    }

    private static void OnTrailingTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is QuotaMeter m)
        {
            m.TrailingBlock.Text = (string)e.NewValue;
        }
    }

    private static void OnPercentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is QuotaMeter m)
        {
            // Both updates run, since a new percent can change both the width and the band.
            m.UpdateFillWidth();
            m.UpdateFillBrush();
        }
    }

    private static void OnThresholdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Thresholds flip the band colour without changing the fill width, so
        // we only need to refresh the fill brush here.
        if (d is QuotaMeter m)
        {
            m.UpdateFillBrush();
        }
    }

    private static void OnIsStaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is QuotaMeter m)
        {
            m.ApplyStaleness((bool)e.NewValue);
        }
    }

    private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is QuotaMeter m)
        {
            m.ApplyLoading((bool)e.NewValue);
        }
    }

    private static void OnLastCheckChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is QuotaMeter m)
        {
            m.LastCheckBlock.Text = (string)e.NewValue;
        }
    }

    private void OnTrackSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Re-render the fill whenever the track width changes (e.g. window
        // resize, side panel insertion).
        UpdateFillWidth();
    }

    private void UpdateFillWidth()
    {
        // Out-of-range percents are clamped, e.g. 1.3 fills the whole track and -0.2 fills none.
        double clamped = Math.Clamp(Percent, 0.0, 1.0);
        // ActualWidth is 0 before the first layout pass, so the first fill comes from
        // OnTrackSizeChanged.
        double trackWidth = TrackBorder.ActualWidth;
        FillBorder.Width = trackWidth * clamped;
    }

    private void UpdateFillBrush()
    {
        // Clamping means a reading above 1.0 is banded as 1.0, which is still critical under the
        // defaults.
        double clampedPercent = Math.Clamp(Percent, 0.0, 1.0);
        string key = BandToBrushConverter.GetBrushKey(clampedPercent, WarningPercent, CriticalPercent);

        // App-level ResourceDictionary holds the brushes (app.xaml). The
        // explicit lookup via Application.Current.Resources keeps the
        // contract obvious (never hardcode hex).
        if (Application.Current.Resources.TryGetValue(key, out object? resource)
            && resource is Brush brush)
        {
            FillBorder.Background = brush;
        }
    }

    private void ApplyLoading(bool isLoading)
    {
        // Right-aligned trailing percent text gives way to the spinner so
        // they don't visually overlap.
        TrailingBlock.Visibility = isLoading ? Visibility.Collapsed : Visibility.Visible;
        LoadingRing.IsActive = isLoading;
        LoadingRing.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyStaleness(bool isStale)
    {
        // 50 % opacity is wide enough that "stale" reads as a different state
        // from "fresh" without erasing the numbers entirely.
        double target = isStale ? 0.5 : 1.0;

        // Each toggle starts a new storyboard that animates from the current opacity, so a quick
        // reversal continues from wherever the fade had reached.
        Storyboard storyboard = new();
        DoubleAnimation animation = new()
        {
            To = target,
            Duration = new Duration(TimeSpan.FromMilliseconds(200)),
            EnableDependentAnimation = true,
        };
        // Targets the whole grid, so the label, subtitle, bar and spinner all fade together.
        Storyboard.SetTarget(animation, ContentRoot);
        Storyboard.SetTargetProperty(animation, "Opacity");
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }
}
