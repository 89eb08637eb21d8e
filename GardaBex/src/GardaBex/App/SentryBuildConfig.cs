namespace GardaBex.App;

/// <summary>
/// Crash-reporting DSN baked in at build time. The value in source is the all-zero placeholder;
/// Sentry starts only when a build replaces it (and the user consented).
/// </summary>
internal static class SentryBuildConfig
{
    private const string PlaceholderDsn = "https://00000000000000000000000000000000@o0.ingest.sentry.io/0";

    internal const string Dsn = "https://00000000000000000000000000000000@o0.ingest.sentry.io/0";

    /// <summary>True only when the build's DSN is not the placeholder.</summary>
    internal static bool IsConfigured => Dsn != PlaceholderDsn;
}
