namespace GardaBex.Core;

/// <summary>The real wall clock; the sole production <see cref="IClock"/>.</summary>
public sealed class SystemClock : IClock
{
    /// <summary>Shared instance — <see cref="SystemClock"/> is stateless.</summary>
    public static readonly SystemClock Instance = new();

    /// <inheritdoc />
    public DateTime UtcNow => DateTime.UtcNow;
}
