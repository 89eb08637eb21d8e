namespace GardaBex.Core.Entitlement;

/// <summary>A user-personalizable setting.</summary>
public enum PersonalizationField
{
    /// <summary>
    /// Values are not grouped by area: FontSize and TerminalLineHeight follow Theme, so
    /// append new fields at the end.
    /// </summary>
    Foreground = 0,
    Background = 1,
    FontFamily = 2,
    BoardBackground = 3,
    BoardSize = 4,
    BoardSpacing = 5,
    SkinTweak = 6,
    Theme = 7,
    FontSize = 8,
    TerminalLineHeight = 9,
    HighContrastOverride = 10,
}
