using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Serilog;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace GardaBex.UI.Board;

/// <summary>
/// Settings dialog for git and shell paths, context thresholds, sounds, and notification preferences.
/// </summary>
public sealed partial class SettingsDialog : ContentDialog
{
    private readonly IntPtr _ownerHwnd;

    /// <summary>True while we are programmatically syncing NumberBox values, so the ValueChanged
    /// handlers do not loop and re-emit messages.</summary>
    private bool _suppressValidation;

    /// <summary>
    /// Fires when the user clicks the "Upgrade to Pro" button on the Pro-gated Sound banner.
    /// Owner is responsible for closing the dialog and opening the Billing surface.
    /// </summary>
    private Action? _onSoundUpgrade;

    /// <summary>Per-dialog Sounds section VM, wired up by the owner before <see cref="ContentDialog.ShowAsync()"/>.</summary>
    private SoundsSectionViewModel? _sounds;

    /// <summary>
    /// Updates feed URL for the About section.
    /// </summary>
    public string UpdateFeedUrl { get; set; } = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsDialog"/> class.
    /// </summary>
    /// <param name="ownerHwnd">
    /// Native window handle of the dialog's parent window, used to parent the file picker.
    /// </param>
    public SettingsDialog(IntPtr ownerHwnd = default)
    {
        _ownerHwnd = ownerHwnd;
        InitializeComponent();

        // The handler is added in code instead of XAML and runs after InitializeComponent, so the
        // controls it touches already exist.
        SoundMasterSlider.ValueChanged += OnSoundMasterValueChanged;
    }

    /// <summary>Opens the persistence log directory in Explorer.</summary>
    private void OnOpenLogDirectoryClick(object sender, RoutedEventArgs e)
    {
        FolderLauncher.OpenInExplorer(GardaBex.Persistence.PersistencePaths.LogsDirectory);
    }

    /// <summary>Launches the default mail client with a prefilled support address. Failures are logged.</summary>
    private void OnSendFeedbackClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the mailto URI to the registered mail handler; without it
            // Process.Start would try to run it as an executable.
            Process.Start(new ProcessStartInfo("mailto:support@feedback.example?subject=App%20feedback")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open mail client for feedback.");
        }
    }

    /// <summary>When sound is Pro-gated for the user, grey out the Output + Profiles controls
    /// and expose an "Upgrade to Pro" banner above them. Caller wires <paramref name="onUpgrade"/>
    /// to close the dialog and open the Billing surface.</summary>
    public void ConfigureSoundGating(bool soundEnabled, Action onUpgrade)
    {
        ArgumentNullException.ThrowIfNull(onUpgrade);

        // When sound is enabled nothing changes and the callback is not stored, so the upgrade
        // button does nothing. It stays hidden in that case anyway.
        if (soundEnabled)
        {
            return;
        }

        _onSoundUpgrade = onUpgrade;
        SoundGatedBanner.Visibility = Visibility.Visible;
        SoundMasterSlider.IsEnabled = false;
        // Only the master slider and the per-sound list are disabled; the output device picker and
        // Test button stay usable.
        PerSoundSlidersList.IsEnabled = false;
    }

    private void OnSoundGatedUpgradeClick(object sender, RoutedEventArgs e)
    {
        _onSoundUpgrade?.Invoke();
    }

    /// <summary>
    /// "Auto-collapse Working sessions" toggle.
    /// </summary>
    public bool AutoCollapseOnWorking
    {
        get => AutoCollapseCheckBox.IsChecked == true;
        set
        {
            AutoCollapseCheckBox.IsChecked = value;
            UpdateSubmitInvertedEnabled();
        }
    }

    /// <summary>Inverted flow: when true, Submit works without collapsing.</summary>
    public bool SubmitWithoutCollapseInverted
    {
        get => SubmitWithoutCollapseInvertedCheck.IsChecked == true;
        set => SubmitWithoutCollapseInvertedCheck.IsChecked = value;
    }

    private void OnAutoCollapseToggled(object sender, RoutedEventArgs e)
    {
        UpdateSubmitInvertedEnabled();
    }

    /// <summary>
    /// Follows the master checkbox both when the property is set from code and when the user
    /// toggles it.
    /// </summary>
    private void UpdateSubmitInvertedEnabled()
    {
        // Inverted flow is only meaningful when the master toggle is on.
        SubmitWithoutCollapseInvertedCheck.IsEnabled = AutoCollapseCheckBox.IsChecked == true;
    }

    public string GitExecutablePath
    {
        get => GitExecutablePathBox.Text;
        set => GitExecutablePathBox.Text = value;
    }

    public string ShellCommand
    {
        get => ShellCommandBox.Text;
        set => ShellCommandBox.Text = value;
    }

    /// <summary>Smart Commit: user-editable intro text.</summary>
    public string CommentIntro
    {
        get => CommentIntroBox.Text;
        set => CommentIntroBox.Text = value;
    }

    public bool ShowUnseenMarker
    {
        get => ShowUnseenMarkerCheck.IsChecked == true;
        set => ShowUnseenMarkerCheck.IsChecked = value;
    }

    /// <summary>Default for the per-session notify-on-finish checkbox.</summary>
    public bool NotifyOnFinishDefault
    {
        get => NotifyOnFinishDefaultCheck.IsChecked == true;
        set => NotifyOnFinishDefaultCheck.IsChecked = value;
    }

    /// <summary>Turn-end minimum elapsed seconds. Default 5. Clamps to [0, 120].</summary>
    public int TurnEndMinSeconds
    {
        // A cleared NumberBox reports NaN, so an empty box reads as the default of 5. Rounding
        // before clamping turns 2.6 into 3 and 130 into 120.
        get => double.IsNaN(TurnEndMinSecondsBox.Value)
            ? 5
            : Math.Clamp((int)Math.Round(TurnEndMinSecondsBox.Value), 0, 120);
        set => TurnEndMinSecondsBox.Value = Math.Clamp(value, 0, 120);
    }

    /// <summary>Diagnostic reports checkbox.</summary>
    public bool SendDiagnosticReports
    {
        get => SendDiagnosticReportsCheck.IsChecked == true;
        set => SendDiagnosticReportsCheck.IsChecked = value;
    }

    /// <summary>Show the Anthropic max context as a readonly hint.</summary>
    public long AnthropicMaxTokens
    {
        // Integer division drops the remainder, so 199999 tokens shows as 199k.
        set => AnthropicMaxHintText.Text = $"Anthropic max: {value / 1000L}k tokens";
    }

    /// <summary>
    /// User context limit in K tokens, or null when the box is empty.
    /// </summary>
    public double? UserLimitKTokens
    {
        get => double.IsNaN(UserLimitKTokensBox.Value) ? (double?)null : UserLimitKTokensBox.Value;
        set
        {
            // ValueChanged handlers would otherwise run validation while values are still being
            // loaded one at a time, and clamp against a half-applied set. Validation runs only on
            // the next edit made by the user.
            _suppressValidation = true;
            if (value.HasValue)
            {
                UserLimitKTokensBox.Value = value.Value;
            }
            else
            {
                // An empty NumberBox is represented by NaN.
                UserLimitKTokensBox.Value = double.NaN;
            }

            _suppressValidation = false;
        }
    }

    public double WarningKTokens
    {
        // An empty box falls back to 150; the caller only sees a number, never NaN.
        get => double.IsNaN(WarningKTokensBox.Value) ? 150d : WarningKTokensBox.Value;
        set
        {
            _suppressValidation = true;
            WarningKTokensBox.Value = value;
            _suppressValidation = false;
        }
    }

    public double CriticalKTokens
    {
        // An empty box falls back to 180, which with the warning default of 150 passes validation.
        get => double.IsNaN(CriticalKTokensBox.Value) ? 180d : CriticalKTokensBox.Value;
        set
        {
            _suppressValidation = true;
            CriticalKTokensBox.Value = value;
            _suppressValidation = false;
        }
    }

    /// <summary>
    /// Wires the caller-supplied Sounds section VM and pushes its values into the controls.
    /// </summary>
    public SoundsSectionViewModel? Sounds
    {
        get => _sounds;
        set
        {
            _sounds = value;
            ApplySoundsToControls();
        }
    }

    private void ApplySoundsToControls()
    {
        if (_sounds is null)
        {
            return;
        }

        SoundMasterSlider.Value = _sounds.MasterVolume;
        SoundMasterValueText.Text = _sounds.MasterVolume.ToString(CultureInfo.InvariantCulture);
        // When the active skin has no sounds the per-sound list is hidden and the empty hint
        // shown; exactly one of the two is visible.
        PerSoundSlidersList.ItemsSource = _sounds.PerSoundSliders;
        SoundsEmptyHintText.Visibility = _sounds.ActiveSkinHasNoSounds ? Visibility.Visible : Visibility.Collapsed;
        PerSoundSlidersList.Visibility = _sounds.ActiveSkinHasNoSounds ? Visibility.Collapsed : Visibility.Visible;

        // Output device picker: bind once, populate ItemsSource, set initial selection,
        // and wire VM PropertyChanged so system-default-change pushes update the visible row.
        OutputDeviceCombo.ItemsSource = _sounds.Devices;
        OutputDeviceCombo.SelectedItem = _sounds.SelectedDevice;
        UpdateOutputDeviceFallbackNote();
        // The handler is added on every assignment of Sounds and never removed. Assigning the same
        // view model twice makes each property change update the controls twice.
        _sounds.PropertyChanged += OnSoundsPropertyChanged;
    }

    private void OnSoundsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_sounds is null)
        {
            return;
        }

        if (e.PropertyName == nameof(SoundsSectionViewModel.SelectedDevice))
        {
            // The reference check skips a redundant assignment, so SelectionChanged does not fire
            // again and write the same device back into the view model.
            if (!ReferenceEquals(OutputDeviceCombo.SelectedItem, _sounds.SelectedDevice))
            {
                OutputDeviceCombo.SelectedItem = _sounds.SelectedDevice;
            }
        }
        else if (e.PropertyName == nameof(SoundsSectionViewModel.FallbackNote))
        {
            UpdateOutputDeviceFallbackNote();
        }
    }

    private void UpdateOutputDeviceFallbackNote()
    {
        if (_sounds is null)
        {
            return;
        }

        OutputDeviceFallbackNote.Text = _sounds.FallbackNote ?? string.Empty;
        OutputDeviceFallbackNote.Visibility = _sounds.HasFallbackNote
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnOutputDeviceDropDownOpened(object? sender, object e)
    {
        // The device list is rebuilt each time the drop-down opens, so devices added since the
        // dialog opened appear in it.
        _sounds?.RefreshDeviceList();
    }

    private void OnOutputDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_sounds is null)
        {
            return;
        }

        // Selection can go to null while ItemsSource is replaced during a device refresh; the
        // pattern match keeps null from reaching the view model.
        if (OutputDeviceCombo.SelectedItem is AudioDeviceItem item)
        {
            _sounds.SelectedDevice = item;
        }
    }

    private void OnOutputDeviceTestClick(object sender, RoutedEventArgs e)
    {
        _sounds?.TestSelectedDevice();
    }

    private void OnSoundMasterValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Slider events raised before Sounds is assigned, including the one caused by applying the
        // initial value, are ignored.
        if (_sounds is null)
        {
            return;
        }

        // The slider gives a double; the view model and label use whole numbers, so 42.6 becomes
        // 43.
        var volume = (int)Math.Round(e.NewValue);
        _sounds.MasterVolume = volume;
        SoundMasterValueText.Text = volume.ToString(CultureInfo.InvariantCulture);
    }

    private async void OnBrowseGitClick(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        // A FileOpenPicker in a desktop app must be given an owner window handle before it is
        // shown.
        InitializeWithWindow.Initialize(picker, _ownerHwnd);
        picker.FileTypeFilter.Add(".exe");

        var file = await picker.PickSingleFileAsync();
        if (file is not null)
        {
            GitExecutablePathBox.Text = file.Path;
        }
    }

    private void OnContextNumberBoxValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        if (_suppressValidation)
        {
            return;
        }

        RunValidation();
    }

    /// <summary>
    /// Warning is kept strictly below the limit and critical at or below it. Example: limit 100
    /// with warning 120 and critical 130 gives warning 99 and critical 100. A limit of 0 gives
    /// warning 0 and critical 0, which then fails the warning-below-critical check.
    /// </summary>
    private void RunValidation()
    {
        var warning = WarningKTokens;
        var critical = CriticalKTokens;
        var userLimit = UserLimitKTokens;

        var clampedLocally = false;

        if (userLimit is double limit)
        {
            if (warning >= limit)
            {
                // Math.Max keeps warning at 0 or above when the limit is below 1, matching the box
                // Minimum of 0.
                var adjusted = Math.Max(0d, limit - 1d);
                // Writing a box value raises ValueChanged again; the flag keeps that nested event
                // from re-entering validation while the box is being clamped.
                _suppressValidation = true;
                WarningKTokensBox.Value = adjusted;
                _suppressValidation = false;
                warning = adjusted;
                clampedLocally = true;
            }

            if (critical > limit)
            {
                _suppressValidation = true;
                CriticalKTokensBox.Value = limit;
                _suppressValidation = false;
                critical = limit;
                clampedLocally = true;
            }
        }

        AutoClampNoteText.Visibility = clampedLocally ? Visibility.Visible : Visibility.Collapsed;

        // Empty warning or critical boxes read as 150 and 180, so blank fields are checked against
        // those values. Save stays disabled until warning is below critical.
        var valid = warning < critical;
        ValidationMessageText.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
        IsPrimaryButtonEnabled = valid;
    }
}
