namespace GardaBex.Core;

/// <summary>Supplies the current time.</summary>
public interface IClock
{
    /// <summary>The current UTC time.</summary>
    DateTime UtcNow { get; }
}
