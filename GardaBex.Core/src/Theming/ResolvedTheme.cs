namespace GardaBex.Core.Theming;

/// <summary>Resolved user-selectable theme.</summary>
public enum ResolvedTheme
{
    /// <summary>
    /// Only two resolved values exist, Dark and Light.
    /// </summary>
    Dark = 0,
    Light = 1,
}
