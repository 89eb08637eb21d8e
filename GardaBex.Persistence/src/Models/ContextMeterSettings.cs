/*
 * Token thresholds; the parameterless constructor gives no user limit, a 150000 warning and a
 * 180000 critical level.
 */
namespace GardaBex.Persistence.Models;

public sealed record ContextMeterSettings(int? UserLimitTokens, int WarningTokens, int CriticalTokens)
{
    public ContextMeterSettings() : this(null, 150000, 180000)
    {
    }
}
