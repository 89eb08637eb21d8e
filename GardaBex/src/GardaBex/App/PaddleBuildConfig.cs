namespace GardaBex.App;

/// <summary>
/// Billing Worker URL baked in at build time. The value in source is a placeholder; billing and
/// entitlement are wired only when a build replaces it.
/// </summary>
internal static class PaddleBuildConfig
{
    private const string PlaceholderWorkerUrl = "https://billing.vendor.example";

    internal const string WorkerUrl = "https://billing.vendor.example";

    /// <summary>True only when the build's value is not the placeholder.</summary>
    internal static bool IsConfigured => WorkerUrl != PlaceholderWorkerUrl;
}
