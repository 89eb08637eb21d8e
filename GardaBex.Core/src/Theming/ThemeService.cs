/*
 * Tracks the app's effective light or dark theme from a chosen mode, following the OS background
 * color while the mode is System. One lock guards the mode and the resolved theme. SetMode and the
 * OS color callback each recompute the theme inside the lock, then raise ThemeChanged outside it
 * only when the value actually changed. The OS color-change subscription is attached only while in
 * System mode and is removed when the mode changes away or the service is disposed.
 */
using GardaBex.Persistence.Models;
using Windows.UI.ViewManagement;

namespace GardaBex.Core.Theming;

public sealed class ThemeService : IThemeService, IDisposable
{
    /// <summary>
    /// Compared against R+G+B of the OS background: black sums to 0 and is dark, while 128,128,128
    /// sums to 384 and counts as light.
    /// </summary>
    private const int DarkThemeThreshold = 380;

    private readonly UISettings _uiSettings = new();
    private readonly object _gate = new();

    private ThemeMode _mode;
    private ResolvedTheme _current;
    private bool _osSubscribed;
    private bool _disposed;

    public ThemeService(ThemeMode initialMode)
    {
        _mode = initialMode;
        _current = Resolve(initialMode);
        EnsureOsSubscription();
    }

    public ResolvedTheme Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public ThemeMode Mode
    {
        get
        {
            lock (_gate)
            {
                return _mode;
            }
        }
    }

    public event EventHandler<ResolvedTheme>? ThemeChanged;

    public void SetMode(ThemeMode mode)
    {
        ResolvedTheme newTheme;
        bool changed;
        lock (_gate)
        {
            if (_disposed)
                return;

            if (_mode != mode)
            {
                _mode = mode;
                EnsureOsSubscription();
            }

            newTheme = Resolve(mode);
            // Calling SetMode with the current mode still re-resolves, so in System mode it can
            // pick up an OS change and notify.
            changed = newTheme != _current;
            _current = newTheme;
        }

        if (changed)
            ThemeChanged?.Invoke(this, newTheme);
    }

    private ResolvedTheme Resolve(ThemeMode mode)
    {
        return mode switch
        {
            ThemeMode.Dark => ResolvedTheme.Dark,
            ThemeMode.Light => ResolvedTheme.Light,
            ThemeMode.System => GetOsTheme(),
            _ => ResolvedTheme.Dark,
        };
    }

    private ResolvedTheme GetOsTheme()
    {
        var color = _uiSettings.GetColorValue(UIColorType.Background);
        var isDark = (color.R + color.G + color.B) <= DarkThemeThreshold;
        return isDark ? ResolvedTheme.Dark : ResolvedTheme.Light;
    }

    private void EnsureOsSubscription()
    {
        if (_mode is ThemeMode.System && !_osSubscribed)
        {
            _uiSettings.ColorValuesChanged += OnOsColorsChanged;
            _osSubscribed = true;
        }
        else if (_mode is not ThemeMode.System && _osSubscribed)
        {
            _uiSettings.ColorValuesChanged -= OnOsColorsChanged;
            _osSubscribed = false;
        }
    }

    private void OnOsColorsChanged(UISettings sender, object e)
    {
        ResolvedTheme newTheme;
        bool changed;
        lock (_gate)
        {
            // The callback does nothing after disposal or once the mode has left System, even if
            // the event still arrives.
            if (_disposed || _mode is not ThemeMode.System)
                return;

            newTheme = GetOsTheme();
            changed = newTheme != _current;
            _current = newTheme;
        }

        if (changed)
            ThemeChanged?.Invoke(this, newTheme);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Setting the flag first makes later SetMode and OS callbacks return early, and
            // repeated Dispose calls do nothing.
            _disposed = true;

            if (_osSubscribed)
            {
                _uiSettings.ColorValuesChanged -= OnOsColorsChanged;
                _osSubscribed = false;
            }
        }
    }
}
