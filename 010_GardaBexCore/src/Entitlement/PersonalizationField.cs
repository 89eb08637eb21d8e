namespace GardaBex.Core.Entitlement;

/// <summary>A user-personalizable setting.</summary>
public enum PersonalizationField
{
    /// <summary>
    /// Values are not grouped by area: TerminalFontSize and TerminalLineHeight follow Theme, so
    /// append new fields at the end.
    /// </summary>
    TerminalForeground = 0,
    TerminalBackground = 1,
    TerminalFontFamily = 2,
    BoardBackground = 3,
    BoardSize = 4,
    BoardSpacing = 5,
    SkinTweak = 6,
    Theme = 7,
    TerminalFontSize = 8,
    TerminalLineHeight = 9,
}
