namespace GardaBex.Skins;

/// <summary>A logical (pre-DPI-multiplier) native pixel size.</summary>
public sealed record SkinSize(int Width, int Height);
