/*
 * Immutable X/Y value pair with a shared Origin at (0, 0).
 */
namespace GardaBex.Core;

public readonly record struct BoardPosition(double X, double Y)
{
    public static BoardPosition Origin { get; } = new BoardPosition(0d, 0d);
}
