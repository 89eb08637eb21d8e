namespace GardaBex.Identity;

/// <summary>
/// Per-installation Clerk OAuth configuration.
/// </summary>
/// <remarks>
/// <para>
/// <c>ClientId</c> is NOT a secret — OAuth public clients are explicitly
/// designed to embed the client ID in their built artefact. PKCE
/// (RFC 7636) replaces the secret-based authorization-code flow:
///
/// <list type="number">
/// <item>Desktop generates a random <c>code_verifier</c> (256-bit) and a <c>code_challenge</c> = BASE64URL(SHA256(verifier)).</item>
/// <item>Desktop puts <c>code_challenge</c> + <c>code_challenge_method=S256</c> + <c>redirect_uri=http://127.0.0.1:{port}/callback</c> on the authorize URL.</item>
/// <item>Clerk redirects back with an authorization <c>code</c>.</item>
/// <item>Desktop posts <c>code</c> + <c>code_verifier</c> + <c>client_id</c> + <c>redirect_uri</c> to <see cref="OAuthTokenUrl"/>; Clerk verifies SHA256(verifier) == challenge before issuing tokens.</item>
/// </list>
/// </para>
/// </remarks>
public sealed record ClerkSettings(
    string OAuthAuthorizeUrl,
    string OAuthTokenUrl,
    string ClientId,
    string Scope = "openid profile email offline_access public_metadata");
