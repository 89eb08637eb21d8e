/*
 * Supplies the current UTC time so tests can substitute a fixed clock.
 */
namespace GardaBex.Identity;

public interface IClock
{
    DateTime UtcNow { get; }
}
