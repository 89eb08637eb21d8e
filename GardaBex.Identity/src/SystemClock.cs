/*
 * Supplies IClock with the machine's current UTC time, from DateTime.UtcNow.
 */
namespace GardaBex.Identity;

public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();

    public DateTime UtcNow => DateTime.UtcNow;
}
