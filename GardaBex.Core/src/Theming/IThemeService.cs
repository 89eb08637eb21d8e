/*
 * Exposes the current resolved theme and its mode, a ThemeChanged event carrying a ResolvedTheme,
 * and SetMode taking a ThemeMode.
 */
using GardaBex.Persistence.Models;

namespace GardaBex.Core.Theming;

/// <summary>
/// App-owned theme authority.
/// </summary>
public interface IThemeService
{
    ResolvedTheme Current { get; }
    ThemeMode Mode { get; }
    event EventHandler<ResolvedTheme>? ThemeChanged;
    void SetMode(ThemeMode mode);
}
