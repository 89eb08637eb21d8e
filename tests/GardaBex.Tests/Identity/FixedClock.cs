using GardaBex.Identity;

namespace GardaBex.Tests.Identity;

internal sealed class FixedClock(DateTime utcNow) : IClock
{
    public DateTime UtcNow { get; set; } = utcNow;
}
