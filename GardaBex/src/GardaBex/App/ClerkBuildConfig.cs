namespace GardaBex.App;

/// <summary>
/// Sign-in (Clerk OAuth) values baked in at build time. The values in source are placeholders;
/// identity is wired only when a build replaces them.
/// </summary>
internal static class ClerkBuildConfig
{
    private const string PlaceholderClientId = "YOUR_CLERK_CLIENT_ID";

    internal const string AuthorizeEndpoint = "https://auth.vendor.example/oauth/authorize";
    internal const string TokenEndpoint = "https://auth.vendor.example/oauth/token";
    internal const string ClientId = "YOUR_CLERK_CLIENT_ID";

    /// <summary>True only when the build's values are not the placeholders.</summary>
    internal static bool IsConfigured => ClientId != PlaceholderClientId;
}
