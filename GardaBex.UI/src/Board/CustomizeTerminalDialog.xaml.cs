using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GardaBex.Core.Theming;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using GardaBex.Skins;
using GardaBex.UI.Theming;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Serilog;
using Windows.UI;

namespace GardaBex.UI.Board;

/// <summary>
/// Customize-terminal dialog. Lets the user pick foreground + background hex codes (with a preset
/// grid matching the active theme, live preview, and a WCAG AA contrast warning). Carries two
/// optional sections — Theme mode selector and Skin selector — that stay hidden until
/// <see cref="ConfigureTheme"/> / <see cref="ConfigureSkins"/> wire them up.
///
/// Keyboard navigation: every selector uses native <see cref="Microsoft.UI.Xaml.Controls.ComboBox"/>,
/// <see cref="Microsoft.UI.Xaml.Controls.NumberBox"/>, <see cref="Microsoft.UI.Xaml.Controls.Slider"/>,
/// and <see cref="Microsoft.UI.Xaml.Controls.RadioButtons"/>, which all respond to arrow keys
/// natively. The preset grid uses <see cref="Button"/>s in a 4-per-row layout so Tab walks
/// row-by-row and Space activates the focused preset. A Reset button is exposed explicitly.
///
/// Gating: <see cref="ConfigureGating"/> accepts a <c>personalizationUnlocked</c> flag. When locked we
/// disable the editable controls and surface a banner pointing the user at the Upgrade dialog.
/// </summary>
public sealed partial class CustomizeTerminalDialog : ContentDialog
{
    /// <summary>
    /// Handcrafted (name, foreground, background) triples covering popular dark terminal colour
    /// schemes.
    /// </summary>
    private static readonly (string Name, string Foreground, string Background)[] DarkPresets =
    {
        ("Default", "#cccccc", "#1e1e1e"),
        ("Dracula", "#f8f8f2", "#282a36"),
        ("Solarized", "#839496", "#002b36"),
        ("One Dark", "#abb2bf", "#282c34"),
        ("Tokyo Night", "#c0caf5", "#1a1b26"),
        ("Nord", "#d8dee9", "#2e3440"),
        ("Gruvbox", "#ebdbb2", "#282828"),
        ("Monokai", "#f8f8f2", "#272822"),
    };

    private static readonly (string Name, string Foreground, string Background)[] LightPresets =
    {
        ("Default Light", "#1e1e1e", "#f5f5f5"),
        ("Solarized Light", "#586e75", "#fdf6e3"),
        ("GitHub Light", "#24292f", "#ffffff"),
        ("One Light", "#383a42", "#fafafa"),
        ("Tomorrow", "#4d4d4c", "#ffffff"),
        ("Quiet Light", "#333333", "#f5f5f5"),
        ("PaperColor", "#444444", "#eeeeee"),
        ("Gruvbox Light", "#3c3836", "#fbf1c7"),
    };

    /// <summary>Monospace font families shipped with the app plus generic fallbacks.</summary>
    internal static readonly string[] FontFamilyStacks =
    {
        "Cascadia Mono, Consolas, monospace",
        "Consolas, monospace",
        "Cascadia Code, Cascadia Mono, monospace",
        "JetBrains Mono, monospace",
        "Fira Code, monospace",
        "monospace",
    };

    private readonly bool _showResetButton;
    private bool _suspendUpdates;
    private Action? _onUpgrade;

    // ----- Theme section state ------------------------------------------------------------
    private IThemeService? _themeService;
    private Func<ThemeMode, Task>? _persistThemeAsync;
    private ThemeMode _initialThemeMode;
    private ThemeMode _pendingThemeMode;
    private bool _suspendThemeUpdates;

    // ----- Skin section state -------------------------------------------------------------
    private BoardViewModel? _boardVmForSkins;
    private string? _selectedSkinId;

    /// <summary>Raw foreground hex chosen by the user (e.g. "#cccccc"). Only meaningful after the primary button is pressed.</summary>
    public string SelectedForeground { get; private set; }

    /// <summary>Raw background hex chosen by the user (e.g. "#1e1e1e").</summary>
    public string SelectedBackground { get; private set; }

    /// <summary>Font family stack chosen by the user.</summary>
    public string SelectedFontFamily { get; private set; }

    /// <summary>Font size in whole points.</summary>
    public int SelectedFontSize { get; private set; }

    /// <summary>Line-height multiplier chosen by the user (1.0 = native metrics, 1.5 = 50% extra spacing).</summary>
    public double SelectedLineHeight { get; private set; }

    /// <summary>True when the user clicked Reset — caller should clear the colour override.</summary>
    public bool WasResetToDefault { get; private set; }

    /// <summary>
    /// Wires the Theme section against a <see cref="IThemeService"/>. Call once before
    /// <c>ShowAsync</c> along with ConfigureGating. <paramref name="current"/> seeds the radios.
    /// Selecting a different radio is buffered locally; on Primary the mode is applied AND
    /// persisted via <paramref name="persistAsync"/>. On Cancel nothing is applied.
    /// </summary>
    public void ConfigureTheme(
        ThemeMode current,
        IThemeService themeService,
        Func<ThemeMode, Task> persistAsync)
    {
        ArgumentNullException.ThrowIfNull(themeService);
        ArgumentNullException.ThrowIfNull(persistAsync);

        _themeService = themeService;
        _persistThemeAsync = persistAsync;
        _initialThemeMode = current;
        _pendingThemeMode = current;

        // Setting SelectedIndex raises SelectionChanged. The flag keeps that programmatic
        // selection from being treated as a user choice.
        _suspendThemeUpdates = true;
        // Any unrecognised mode seeds the Dark radio.
        ThemeRadios.SelectedIndex = current switch
        {
            ThemeMode.Dark => 0,
            ThemeMode.Light => 1,
            ThemeMode.System => 2,
            _ => 0,
        };
        _suspendThemeUpdates = false;

        ThemeSection.Visibility = Visibility.Visible;
    }

    private void OnThemeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suspendThemeUpdates) return;
        if (ThemeRadios.SelectedItem is not RadioButton rb) return;
        if (rb.Tag is not string tag) return;
        // The parse is case-sensitive, so the radio Tags must match the ThemeMode member names
        // exactly.
        if (!Enum.TryParse<ThemeMode>(tag, ignoreCase: false, out var mode)) return;

        _pendingThemeMode = mode;
    }

    private async Task CommitPendingThemeAsync()
    {
        if (_themeService is null || _persistThemeAsync is null) return;
        // Closing without changing the radio applies and persists nothing.
        if (_pendingThemeMode == _initialThemeMode) return;

        // Apply first so the change is visible immediately, then persist.
        _themeService.SetMode(_pendingThemeMode);
        try
        {
            await _persistThemeAsync(_pendingThemeMode).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A persistence failure is only logged. The mode has already been applied via SetMode,
            // so the visible theme and the stored value can differ until the next save.
            Log.Warning(ex, "Failed to persist theme {Mode}.", _pendingThemeMode);
        }
        // After a commit the "initial" state advances so we don't double-apply on a
        // subsequent close.
        _initialThemeMode = _pendingThemeMode;
    }

    // ----- Skin section -----------------------------------------------------------------------

    /// <summary>
    /// The skin Id selected in the dropdown at the time the dialog was accepted (Primary clicked).
    /// Falls back to the active skin from settings, then to "default".
    /// </summary>
    public string? SelectedSkinId => _selectedSkinId ?? _boardVmForSkins?.Settings.ActiveSkinId ?? "default";

    /// <summary>
    /// Wires the Skin section against the live catalog. Caller must invoke before ShowAsync.
    /// Populates the dropdown from <see cref="SkinCatalog.LoadedSkins"/>, marks the active skin,
    /// surfaces the failing-skins list when something couldn't load, and the runtime-failures list
    /// for skins that errored when applied.
    ///
    /// The Tweaks subsection lives below the dropdown. The dropdown's <c>SelectionChanged</c>
    /// handler rebuilds the <c>TweakRowsHost</c> panel against the newly-selected skin so the user
    /// can tweak the values of the chosen skin even when it isn't the active skin yet; edits go
    /// through <see cref="BoardViewModel.SetTweakOverrideAsync"/>.
    /// </summary>
    public void ConfigureSkins(BoardViewModel boardVm)
    {
        ArgumentNullException.ThrowIfNull(boardVm);
        _boardVmForSkins = boardVm;
        SkinSection.Visibility = Visibility.Visible;

        ReloadSkinsList();
    }

    /// <summary>
    /// Refreshes the dropdown + failing/runtime-failure lists against the current catalog +
    /// runtime-failure observable. Extracted so the Refresh button can reuse the same code path
    /// as the initial wire-up.
    /// </summary>
    private void ReloadSkinsList()
    {
        if (_boardVmForSkins is null) return;

        var catalog = _boardVmForSkins.SkinCatalog;
        var activeId = _boardVmForSkins.Settings.ActiveSkinId;

        var items = catalog.LoadedSkins
            .Select(s => new SkinComboItem(s.Manifest.Id, s.Manifest.Name, s.Manifest.Version))
            .ToList();
        ActiveSkinComboBox.ItemsSource = items;

        // The active skin is matched case-insensitively. If it is not loaded, the first catalog
        // entry is shown instead; an empty catalog leaves nothing selected.
        var active = items.FirstOrDefault(i => string.Equals(i.Id, activeId, StringComparison.OrdinalIgnoreCase))
                      ?? items.FirstOrDefault();
        // Assigning SelectedItem raises SelectionChanged, which rebuilds the Tweaks subsection for
        // this skin.
        ActiveSkinComboBox.SelectedItem = active;

        // The list is cleared as well as hidden, so a Refresh that fixes every skin leaves no
        // stale entries behind.
        if (catalog.FailingSkins.Length == 0)
        {
            FailingSkinsPanel.Visibility = Visibility.Collapsed;
            FailingSkinsList.ItemsSource = null;
        }
        else
        {
            FailingSkinsPanel.Visibility = Visibility.Visible;
            FailingSkinsList.ItemsSource = catalog.FailingSkins
                .Select(f => $"{Path.GetFileName(f.FolderPath)} — {f.Field}: {f.Message}")
                .ToList();
        }

        var failures = _boardVmForSkins.SkinRuntimeFailures;
        if (failures.Count == 0)
        {
            RuntimeFailuresPanel.Visibility = Visibility.Collapsed;
            RuntimeFailuresList.ItemsSource = null;
        }
        else
        {
            RuntimeFailuresPanel.Visibility = Visibility.Visible;
            RuntimeFailuresList.ItemsSource = failures
                .Select(f => $"{f.Timestamp:HH:mm:ss} — {f.SkinId} ({f.Kind}): {f.Message}")
                .ToList();
        }
    }

    private void OnRefreshSkinsClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The catalog is rescanned before the UI reload so the dropdown and failure lists reflect
        // disk changes.
        _boardVmForSkins?.SkinCatalog.Refresh();
        ReloadSkinsList();
    }

    private void OnOpenSkinDirectoryClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        FolderLauncher.OpenInExplorer(PersistencePaths.UserSkinsFolderPath);
    }

    // ----- Skin tweak section -----------------------------------------------------------

    /// <summary>
    /// User changed the dropdown selection. Rebuild the Tweaks subsection against the newly
    /// chosen skin so the user can edit that skin's tweak values even when it isn't the
    /// active skin yet.
    /// </summary>
    private void OnSkinComboSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RebuildTweakSection();
    }

    /// <summary>
    /// Populates the Tweaks subsection based on the skin currently selected in the dropdown.
    /// Skins with zero tweaks hide the whole subsection (<see cref="TweakSection"/> collapses).
    /// </summary>
    private void RebuildTweakSection()
    {
        // Rows are cleared and the section hidden first, so every early return below leaves an
        // empty, collapsed subsection rather than rows from the previously selected skin.
        TweakRowsHost.Children.Clear();
        TweakSection.Visibility = Visibility.Collapsed;

        if (_boardVmForSkins is null) return;

        var selected = ActiveSkinComboBox.SelectedItem as SkinComboItem;
        if (selected is null) return;

        var loaded = _boardVmForSkins.SkinCatalog.FindById(selected.Id);
        // A skin missing from the catalog, or one declaring no tweaks, keeps the subsection
        // hidden.
        if (loaded is null || loaded.Manifest.Tweaks.IsDefaultOrEmpty)
        {
            return;
        }

        TweakSection.Visibility = Visibility.Visible;

        var overrides = LoadOverridesBlocking(selected.Id);
        var resolved = TweakResolver.Resolve(loaded.Manifest, overrides);

        foreach (var tweak in loaded.Manifest.Tweaks)
        {
            // A key absent from the resolved map leaves a default JsonElement whose ValueKind is
            // Undefined. Every row builder treats that as "use the schema default".
            resolved.TryGetValue(tweak.Key, out var current);
            var row = BuildTweakRow(selected.Id, tweak, current);
            TweakRowsHost.Children.Add(row);
        }
    }

    /// <summary>
    /// Synchronously reads the per-skin override map. Called only from
    /// <see cref="RebuildTweakSection"/> which is invoked on the UI thread.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> LoadOverridesBlocking(string skinId)
    {
        var store = _boardVmForSkins?.TweakStore;
        if (store is null)
        {
            // With no store, every tweak resolves against an empty override map, i.e. skin
            // defaults.
            return new Dictionary<string, JsonElement>();
        }
        return store.GetOverridesAsync(skinId).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds one tweak row: label + per-row reset glyph + appropriate control. Switches on the
    /// concrete <see cref="TweakSchema"/> variant. Unknown variants fall back to a plain label
    /// so the user sees something rather than a hole.
    /// </summary>
    private UIElement BuildTweakRow(string skinId, TweakSchema tweak, JsonElement currentValue)
    {
        return tweak switch
        {
            TweakSchema.SliderTweak s => BuildSliderRow(skinId, s, currentValue),
            TweakSchema.ToggleTweak t => BuildToggleRow(skinId, t, currentValue),
            TweakSchema.SegmentTweak seg => BuildSegmentRow(skinId, seg, currentValue),
            TweakSchema.ColorTweak c => BuildColorRow(skinId, c, currentValue),
            _ => new TextBlock
            {
                Text = $"(unsupported tweak type for {tweak.Key})",
            },
        };
    }

    /// <summary>
    /// Header row shared by every tweak shape: "{label}" with a tiny "↺" reset glyph on the right.
    /// Returns the outer container the caller appends to the row host.
    /// </summary>
    private Grid BuildRowShell(TweakSchema tweak, string skinId, out StackPanel contentHost)
    {
        var shell = new Grid { ColumnSpacing = 8 };
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(new TextBlock
        {
            Text = tweak.Label,
            FontSize = 12,
            Foreground = ThemedResources.FindBrush(this, "TextFillColorSecondaryBrush"),
        });
        Grid.SetColumn(content, 0);
        shell.Children.Add(content);

        var reset = new Button
        {
            Content = "↺",
            Width = 30,
            Height = 30,
            FontSize = 13,
            Padding = new Microsoft.UI.Xaml.Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(reset, "Reset to skin default");
        reset.Click += async (_, _) =>
        {
            if (_boardVmForSkins is null) return;
            // The dispatcher is captured before the await so the rebuild is queued on the UI
            // thread that owns the rows.
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            await _boardVmForSkins.RemoveTweakOverrideAsync(skinId, tweak.Key);
            // Re-read overrides + rebuild so the row shows the default again.
            _ = dispatcher.TryEnqueue(RebuildTweakSection);
        };
        Grid.SetColumn(reset, 1);
        shell.Children.Add(reset);

        contentHost = content;
        return shell;
    }

    private Grid BuildSliderRow(string skinId, TweakSchema.SliderTweak slider, JsonElement current)
    {
        var shell = BuildRowShell(slider, skinId, out var content);

        // Any non-number stored value, including a missing one, falls back to the schema default.
        var currentNumber = current.ValueKind == JsonValueKind.Number
            ? current.GetDouble()
            : slider.Default;

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var valueReadout = new TextBlock
        {
            Text = FormatSliderValue(currentNumber, slider.Unit),
            FontSize = 11,
            Foreground = ThemedResources.FindBrush(this, "TextFillColorTertiaryBrush"),
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas, monospace"),
        };
        Grid.SetColumn(valueReadout, 1);
        row.Children.Add(valueReadout);
        content.Children.Add(row);

        var sliderControl = new Slider
        {
            Minimum = slider.Min,
            Maximum = slider.Max,
            StepFrequency = slider.Step,
            SmallChange = slider.Step,
            LargeChange = slider.Step * 5,
            Value = currentNumber,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        sliderControl.ValueChanged += async (_, args) =>
        {
            if (_boardVmForSkins is null) return;
            // The readout updates before the override is written, so the label tracks the thumb
            // even while the save is pending.
            valueReadout.Text = FormatSliderValue(args.NewValue, slider.Unit);
            // Round-trips through JSON text to obtain a standalone number JsonElement for the
            // override store.
            var raw = JsonDocument.Parse(JsonSerializer.Serialize(args.NewValue)).RootElement;
            await _boardVmForSkins.SetTweakOverrideAsync(skinId, slider.Key, raw);
        };
        content.Children.Add(sliderControl);

        return shell;
    }

    private static string FormatSliderValue(double value, string? unit)
    {
        // Up to two decimals with no trailing zeros, and always '.' as the separator: 12 → "12",
        // 0.5 → "0.5", 1.234 → "1.23". A unit is appended directly, e.g. "50%".
        var number = value.ToString("0.##", CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(unit) ? number : $"{number}{unit}";
    }

    private Grid BuildToggleRow(string skinId, TweakSchema.ToggleTweak toggle, JsonElement current)
    {
        var shell = BuildRowShell(toggle, skinId, out var content);

        // Only JSON true/false are honoured; anything else shows the schema default.
        var currentValue = current.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => toggle.Default,
        };

        // Hide OnContent/OffContent so the widget renders as a compact pill-only toggle. The user
        // reads the state via the pill position.
        var sw = new ToggleSwitch
        {
            IsOn = currentValue,
            OnContent = string.Empty,
            OffContent = string.Empty,
        };
        sw.Toggled += async (_, _) =>
        {
            if (_boardVmForSkins is null) return;
            // Parses a literal so the override is stored as a JSON boolean, not a string.
            var raw = JsonDocument.Parse(sw.IsOn ? "true" : "false").RootElement;
            await _boardVmForSkins.SetTweakOverrideAsync(skinId, toggle.Key, raw);
        };
        content.Children.Add(sw);

        return shell;
    }

    private Grid BuildSegmentRow(string skinId, TweakSchema.SegmentTweak segment, JsonElement current)
    {
        var shell = BuildRowShell(segment, skinId, out var content);

        // A stored non-string value or a JSON null falls back to the schema default.
        var currentValue = current.ValueKind == JsonValueKind.String
            ? current.GetString() ?? segment.Default
            : segment.Default;

        var group = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };

        var buttons = new List<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>();
        foreach (var option in segment.Options)
        {
            var capturedOption = option;
            var btn = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = option,
                IsChecked = string.Equals(option, currentValue, StringComparison.Ordinal),
                MinWidth = 56,
            };
            btn.Click += async (_, _) =>
            {
                // Mutex group: turn every sibling off, this one on.
                foreach (var sibling in buttons) sibling.IsChecked = ReferenceEquals(sibling, btn);
                if (_boardVmForSkins is null) return;
                var raw = JsonDocument.Parse(
                    JsonSerializer.Serialize(capturedOption)).RootElement;
                await _boardVmForSkins.SetTweakOverrideAsync(skinId, segment.Key, raw);
            };
            buttons.Add(btn);
            group.Children.Add(btn);
        }
        content.Children.Add(group);

        return shell;
    }

    private Grid BuildColorRow(string skinId, TweakSchema.ColorTweak color, JsonElement current)
    {
        var shell = BuildRowShell(color, skinId, out var content);

        // A stored non-string value or a JSON null falls back to the schema default hex.
        var currentHex = current.ValueKind == JsonValueKind.String
            ? current.GetString() ?? color.Default
            : color.Default;

        // Swatch + hex input. We host these side-by-side so the swatch updates as the user types.
        var swatchHost = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        var swatch = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 28,
            Height = 22,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            BorderBrush = ThemedResources.FindBrush(this, "ControlStrokeColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var parsed = TryParseHex(currentHex);
        // A default hex that fails to parse shows a gray swatch.
        var swatchBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(parsed ?? Microsoft.UI.Colors.Gray);
        swatch.Background = swatchBrush;

        var hexBox = new TextBox
        {
            Text = currentHex,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas, monospace"),
            Width = 90,
            VerticalAlignment = VerticalAlignment.Center,
        };
        hexBox.TextChanged += async (_, _) =>
        {
            if (_boardVmForSkins is null) return;
            var p = TryParseHex(hexBox.Text.Trim());
            // Partial or invalid input is ignored. No override is written and the swatch keeps its
            // last valid colour.
            if (p is null) return;
            swatchBrush.Color = p.Value;
            // Stored in lowercase "#rrggbb" form, so "ABCDEF" and "#abcdef" persist the same
            // value.
            var normalised = $"#{p.Value.R:x2}{p.Value.G:x2}{p.Value.B:x2}";
            var raw = JsonDocument.Parse(JsonSerializer.Serialize(normalised)).RootElement;
            await _boardVmForSkins.SetTweakOverrideAsync(skinId, color.Key, raw);
        };

        swatchHost.Children.Add(swatch);
        swatchHost.Children.Add(hexBox);
        content.Children.Add(swatchHost);

        return shell;
    }

    /// <summary>
    /// "Reset all tweaks" button. Asks the VM to clear every override for the dialog's selected
    /// skin (not just the active skin — the dialog lets the user view skin B while skin A is
    /// active so the reset needs to honour the dialog selection). Then re-renders the
    /// subsection.
    /// </summary>
    private async void OnResetAllTweaksClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_boardVmForSkins is null) return;
        // Resets the skin shown in the dropdown, which may differ from the active skin.
        if (ActiveSkinComboBox.SelectedItem is not SkinComboItem selected) return;

        var dispatcher = DispatcherQueue.GetForCurrentThread();
        await _boardVmForSkins.ResetSkinTweaksAsync(selected.Id);
        // Queued on the captured UI dispatcher so the rows are rebuilt after the overrides are
        // cleared.
        _ = dispatcher.TryEnqueue(RebuildTweakSection);
    }

    /// <summary>Lightweight UI projection of a catalog entry for the dropdown.</summary>
    private sealed record SkinComboItem(string Id, string Name, string Version)
    {
        /// <summary>
        /// ComboBox renders items through ToString, e.g. "Name (1.2.0)".
        /// </summary>
        public override string ToString() => $"{Name} ({Version})";
    }

    public CustomizeTerminalDialog(
        string startingForeground,
        string startingBackground,
        string startingFontFamily,
        int startingFontSize,
        double startingLineHeight,
        bool showResetButton)
    {
        SelectedForeground = startingForeground;
        SelectedBackground = startingBackground;
        SelectedFontFamily = startingFontFamily;
        SelectedFontSize = startingFontSize;
        SelectedLineHeight = startingLineHeight;
        _showResetButton = showResetButton;

        InitializeComponent();

        BuildSwatches();
        BuildFontFamilies();

        // Preset swatches colour for the active theme. When the theme flips between Dark and
        // Light we rebuild so the right palette is on display.
        ActualThemeChanged += (_, _) => BuildSwatches();

        // Re-render the Tweaks subsection on theme flip as well.
        ActualThemeChanged += (_, _) => RebuildTweakSection();

        // Slider bounds + step configured in code; the XAML carries default slider properties.
        LineHeightSlider.Maximum = 1.5;
        // Minimum and Maximum together fix the 1.0–1.5 range that both the seeding clamp and the
        // Primary clamp assume. Change all three together.
        LineHeightSlider.Minimum = 1.0;
        LineHeightSlider.StepFrequency = 0.05;
        LineHeightSlider.TickFrequency = 0.05;
        LineHeightSlider.SmallChange = 0.05;
        LineHeightSlider.LargeChange = 0.1;

        // Seeding the inputs raises TextChanged, SelectionChanged and ValueChanged. The flag stops
        // those handlers from refreshing the preview per field; one refresh runs below once every
        // field is set.
        _suspendUpdates = true;
        ForegroundBox.Text = startingForeground;
        BackgroundBox.Text = startingBackground;
        SelectFontFamily(startingFontFamily);
        // Clamped to the NumberBox Minimum/Maximum so a persisted out-of-range size still seeds a
        // legal value.
        FontSizeBox.Value = Math.Clamp(startingFontSize, 10, 24);
        // Same clamp as the slider bounds set just above. Those bounds must be assigned before
        // this line or the value would be coerced against the XAML defaults.
        LineHeightSlider.Value = Math.Clamp(startingLineHeight, 1.0, 1.5);
        UpdateLineHeightReadout(LineHeightSlider.Value);
        // Must be cleared before the dialog is shown, or user edits would never reach the preview.
        _suspendUpdates = false;

        ResetButton.Visibility = showResetButton ? Visibility.Visible : Visibility.Collapsed;

        UpdatePreviewAndWarning();

        // Primary branch: cache picked values on the dialog before the framework dismisses us so
        // the caller can read them off the dialog instance.
        PrimaryButtonClick += OnPrimaryClick;
    }

    /// <summary>
    /// Wires the dialog against the user's current persisted unlock state. Call this once before
    /// <c>ShowAsync</c>. When <paramref name="personalizationUnlocked"/> is false the editable
    /// controls are disabled, the upgrade banner appears, and clicking the banner's Upgrade
    /// button invokes <paramref name="onUpgrade"/>.
    /// </summary>
    public void ConfigureGating(bool personalizationUnlocked, Action onUpgrade)
    {
        ArgumentNullException.ThrowIfNull(onUpgrade);

        // When unlocked everything stays enabled and _onUpgrade stays null, so the hidden Upgrade
        // button does nothing.
        if (personalizationUnlocked)
        {
            return;
        }

        _onUpgrade = onUpgrade;

        GatedBanner.Visibility = Visibility.Visible;
        // Hit testing is turned off on the containers rather than disabling each generated button,
        // and opacity shows them as unavailable.
        SwatchGrid.IsHitTestVisible = false;
        SwatchGrid.Opacity = 0.5;
        ForegroundBox.IsEnabled = false;
        BackgroundBox.IsEnabled = false;
        FontFamilyBox.IsEnabled = false;
        // Tweaks are part of the same personalization gating surface as colours / fonts.
        TweakSection.IsHitTestVisible = false;
        TweakSection.Opacity = 0.5;
        ResetButton.IsEnabled = false;
    }

    private void OnGatedUpgradeClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _onUpgrade?.Invoke();
    }

    // ----- Build-time helpers ----------------------------------------------------------------

    private void BuildSwatches()
    {
        // Pick the preset table that matches the active theme. Falls through to Dark for the
        // unresolved Default theme.
        var presets = ActualTheme == Microsoft.UI.Xaml.ElementTheme.Light ? LightPresets : DarkPresets;

        // Re-build always — branch is cheap (8 small elements, occasional theme flip).
        SwatchGrid.Children.Clear();

        for (var i = 0; i < presets.Length; i++)
        {
            var (name, fg, bg) = presets[i];
            // Four presets per row: index 5 lands at row 1, column 1. The grid defines exactly two
            // rows, so the eight-entry tables fill it completely.
            var row = i / 4;
            var col = i % 4;

            var swatchPreview = new Border
            {
                Height = 36,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(3),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(ParseHexOrFallback(bg, Microsoft.UI.Colors.Black)),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                BorderBrush = ThemedResources.FindBrush(this, "ControlStrokeColorSecondaryBrush"),
                Padding = new Microsoft.UI.Xaml.Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "Aa",
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas, monospace"),
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ParseHexOrFallback(fg, Microsoft.UI.Colors.White)),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };

            var nameLabel = new TextBlock
            {
                Text = name,
                FontSize = 11,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            var inner = new StackPanel { Spacing = 2 };
            inner.Children.Add(swatchPreview);
            inner.Children.Add(nameLabel);

            var button = new Button
            {
                Content = inner,
                Padding = new Microsoft.UI.Xaml.Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };

            // Click → fill both hex boxes. Sync input updates are fine because the dialog is
            // single-threaded (Microsoft.UI.Xaml requirement).
            button.Click += (_, _) =>
            {
                // Suppresses the two TextChanged callbacks so the preview refreshes once with both
                // colours, not once with a mismatched pair.
                _suspendUpdates = true;
                ForegroundBox.Text = fg;
                BackgroundBox.Text = bg;
                _suspendUpdates = false;
                UpdatePreviewAndWarning();
            };

            Grid.SetRow(button, row);
            Grid.SetColumn(button, col);
            SwatchGrid.Children.Add(button);
        }
    }

    private void BuildFontFamilies()
    {
        foreach (var stack in FontFamilyStacks)
        {
            FontFamilyBox.Items.Add(new ComboBoxItem
            {
                Content = FirstFamilyName(stack),
                Tag = stack,
            });
        }
    }

    private void SelectFontFamily(string stack)
    {
        for (var i = 0; i < FontFamilyBox.Items.Count; i++)
        {
            // Stacks must match exactly (ordinal, including spaces after commas) to select an
            // entry.
            if (FontFamilyBox.Items[i] is ComboBoxItem item && string.Equals((string?)item.Tag, stack, StringComparison.Ordinal))
            {
                FontFamilyBox.SelectedIndex = i;
                return;
            }
        }

        // Unknown stack — fall back to the first entry but don't touch the persisted value until
        // the user picks something explicit.
        FontFamilyBox.SelectedIndex = 0;
    }

    private static string FirstFamilyName(string stack)
    {
        var comma = stack.IndexOf(',');
        // Returns the first family for display: "Cascadia Mono, Consolas, monospace" → "Cascadia
        // Mono", and a stack with no comma, such as "monospace", is returned whole.
        return comma < 0 ? stack : stack[..comma].Trim();
    }

    // ----- Event handlers --------------------------------------------------------------------

    private void OnHexChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        if (_suspendUpdates) return;
        UpdatePreviewAndWarning();
    }

    private void OnFontFamilyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suspendUpdates) return;
        UpdatePreviewAndWarning();
    }

    private void OnFontSizeChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_suspendUpdates) return;
        UpdatePreviewAndWarning();
    }

    private void OnLineHeightChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The readout is updated before the suspend check so it stays in sync even during
        // programmatic seeding.
        UpdateLineHeightReadout(e.NewValue);

        if (_suspendUpdates) return;
        UpdatePreviewAndWarning();
    }

    private void UpdateLineHeightReadout(double value)
    {
        // The XAML initialises Value="1.0" before the field below is assigned, which raises
        // ValueChanged before LineHeightReadout exists. Guard against that pre-init firing so
        // the constructor stays simple.
        if (LineHeightReadout is not null)
        {
            LineHeightReadout.Text = value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    private void OnResetClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Set before Hide so the flag is already true when ShowAsync returns to the caller.
        WasResetToDefault = true;
        // Hide the dialog; the caller reads WasResetToDefault off the instance. We still close
        // through the standard ContentDialog.Hide path so the framework releases focus correctly.
        Hide();
    }

    private void OnPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        SelectedForeground = NormaliseHex(ForegroundBox.Text);
        SelectedBackground = NormaliseHex(BackgroundBox.Text);
        SelectedFontFamily = SelectedFontFamilyStack();
        // Clamped to the same 10–24 range as the NumberBox, then rounded to whole points, e.g.
        // 12.6 becomes 13 and a typed 30 becomes 24.
        SelectedFontSize = (int)Math.Round(Math.Clamp(FontSizeBox.Value, 10, 24));
        // Clamped to the slider range and rounded to two decimals, so 1.234 is stored as 1.23.
        SelectedLineHeight = Math.Round(Math.Clamp(LineHeightSlider.Value, 1.0, 1.5), 2);
        // Skin selection snapshot — null when nothing is selected in the dropdown,
        // falling through to the active skin via the SelectedSkinId getter.
        _selectedSkinId = (ActiveSkinComboBox.SelectedItem as SkinComboItem)?.Id;
        // Cleared on Apply so a Primary close never reports a reset.
        WasResetToDefault = false;

        // Theme applies + persists on Primary click only — Cancel discards the pending mode.
        if (_pendingThemeMode != _initialThemeMode)
        {
            // Fire-and-forget; the dialog closes without waiting for persistence.
            _ = CommitPendingThemeAsync();
        }
    }

    private string SelectedFontFamilyStack()
    {
        if (FontFamilyBox.SelectedItem is ComboBoxItem item && item.Tag is string stack)
        {
            return stack;
        }
        // Falls back to the first stack when no item is selected or the Tag is missing.
        return FontFamilyStacks[0];
    }

    private void UpdatePreviewAndWarning()
    {
        var fg = TryParseHex(ForegroundBox.Text);
        var bg = TryParseHex(BackgroundBox.Text);

        // An unparsable colour leaves the previous preview colour in place rather than blanking
        // it.
        if (fg is Color fgColor)
        {
            PreviewText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(fgColor);
        }

        if (bg is Color bgColor)
        {
            PreviewBorder.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(bgColor);
        }

        // Applies the stack string as-is, so fallbacks after the first family stay in effect.
        PreviewText.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily(SelectedFontFamilyStack());

        // Preview uses the raw FontSizeBox value (not the clamped SelectedFontSize) so the
        // preview tracks what the user is typing in real time; the primary button still
        // enforces the 10-24 pt clamp.
        if (!double.IsNaN(FontSizeBox.Value) && FontSizeBox.Value > 0)
        {
            PreviewText.FontSize = FontSizeBox.Value;
        }

        // Line height is expressed as a multiplier — convert to an absolute pixel value for the
        // preview; the primary button stores the multiplier itself, not this pixel value.
        PreviewText.LineHeight = LineHeightSlider.Value *
            (PreviewText.FontSize > 0 ? PreviewText.FontSize : 15);

        if (fg is Color foregroundColor && bg is Color backgroundColor)
        {
            var ratio = WcagContrastRatio(foregroundColor, backgroundColor);
            // The AA threshold for normal text. A ratio of 4.49 still shows the warning, and 4.5
            // or more hides it.
            if (ratio < 4.5)
            {
                ContrastWarning.Visibility = Visibility.Visible;
                ContrastWarningText.Text = $"Low contrast (ratio {ratio:F1}:1) — text may be hard to read. WCAG AA recommends 4.5:1.";
            }
            else
            {
                ContrastWarning.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            // Hex didn't parse — there's nothing meaningful to compare. Hide the warning until the
            // user types a valid value rather than show stale state.
            ContrastWarning.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Computes the WCAG 2.1 contrast ratio between two sRGB colours, returning a value in
    /// [1, 21] (higher = more contrast). Uses the standard relative-luminance formula with the
    /// 0.03928 sRGB linear cutoff. Threshold for AA is 4.5:1; for AAA is 7:1.
    /// </summary>
    public static double WcagContrastRatio(Color a, Color b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        var lighter = Math.Max(la, lb);
        var darker = Math.Min(la, lb);
        // The +0.05 offsets keep the ratio finite when one colour is black. White on black gives
        // (1 + 0.05) / (0 + 0.05) = 21, and identical colours give exactly 1.
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// Channel weights sum to 1.0, so pure white has luminance 1. Green dominates: pure green
    /// (#00ff00) alone scores 0.7152.
    /// </summary>
    private static double RelativeLuminance(Color c) =>
        0.2126 * SrgbChannel(c.R / 255.0) +
        0.7152 * SrgbChannel(c.G / 255.0) +
        0.0722 * SrgbChannel(c.B / 255.0);

    /// <summary>
    /// sRGB companding: channels at or below 0.03928 are linear (divided by 12.92), brighter ones
    /// go through the 2.4 power curve. Pure white (v = 1.0) maps to 1.0 and black (v = 0) to 0, so
    /// luminance spans [0, 1].
    /// </summary>
    private static double SrgbChannel(double v) => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);

    // ----- Hex parsing helpers ----------------------------------------------------------------

    /// <summary>
    /// Parses "#RRGGBB" or "RRGGBB" (case-insensitive) into a Windows <see cref="Color"/>, with the
    /// alpha set to 255. Returns null on parse error.
    /// </summary>
    private static Color? TryParseHex(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var hex = raw.Trim();
        if (hex.StartsWith('#')) hex = hex[1..];
        // Only six-digit forms are accepted once the optional '#' is stripped. Three-digit
        // shorthand such as "#fff" and eight-digit ARGB both return null.
        if (hex.Length != 6) return null;

        // Each pair is parsed on its own, so any non-hex character in any position makes the whole
        // value null rather than partially parsed.
        if (!byte.TryParse(hex.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)) return null;
        if (!byte.TryParse(hex.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)) return null;
        if (!byte.TryParse(hex.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) return null;

        // Alpha is always forced to 255, so neither preview nor swatches can be made translucent
        // through this path.
        return global::Windows.UI.Color.FromArgb(255, r, g, b);
    }

    private static Color ParseHexOrFallback(string? raw, Color fallback) => TryParseHex(raw) ?? fallback;

    /// <summary>Returns the canonical "#RRGGBB" form for the supplied raw string, falling back to
    /// the trimmed input when parsing fails so the caller still has something to persist.</summary>
    private static string NormaliseHex(string? raw)
    {
        var color = TryParseHex(raw);
        // Parsed input is re-emitted as lowercase "#rrggbb", e.g. "  ABCDEF " becomes "#abcdef".
        // Input that fails to parse is only trimmed, so a null becomes an empty string.
        return color is { } c ? $"#{c.R:x2}{c.G:x2}{c.B:x2}" : (raw ?? string.Empty).Trim();
    }
}
