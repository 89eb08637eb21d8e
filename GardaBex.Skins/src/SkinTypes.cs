/*
 * Shared enums naming skin origin, cycling behaviour and overlay placement.
 */
namespace GardaBex.Skins;

public enum SkinSource { BuiltIn, User }
public enum CycleMode  { Sequence, Timed, PerEntry }
public enum OverlayPosition { Top, Bottom, None }
