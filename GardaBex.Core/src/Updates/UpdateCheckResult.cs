/*
 * Models an update check as one of four nested outcomes, with shared instances for the
 * never-checked and up-to-date cases.
 */
namespace GardaBex.Core.Updates;

/// <summary>
/// Outcome of an update check (discriminated union-style record types).
/// </summary>
public abstract record UpdateCheckResult
{
    /// <summary>
    /// The private constructor lets only the nested records derive from this type.
    /// </summary>
    private UpdateCheckResult()
    {
    }

    public sealed record Never : UpdateCheckResult;

    public sealed record UpToDate : UpdateCheckResult;

    public sealed record UpdateAvailable(string Version) : UpdateCheckResult;

    public sealed record Failed(string Message) : UpdateCheckResult;

    public static readonly UpdateCheckResult NeverChecked = new Never();

    public static readonly UpdateCheckResult Current = new UpToDate();
}
