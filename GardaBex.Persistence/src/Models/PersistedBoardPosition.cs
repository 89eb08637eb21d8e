/*
 * Immutable X/Y board coordinate, with a shared Origin at (0, 0).
 */
namespace GardaBex.Persistence.Models;

public sealed record PersistedBoardPosition(double X, double Y)
{
    public static PersistedBoardPosition Origin { get; } = new(0, 0);
}
