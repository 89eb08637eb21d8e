namespace GardaBex.Identity;

/// <summary>
/// The transient result of the loopback half of the sign-in flow:
/// the authorization code Clerk handed back, the PKCE verifier we generated
/// at sign-in start, and the loopback redirect URI that we told Clerk to
/// send the callback to.
/// </summary>
/// <remarks>
/// These three values must travel together — the code is only valid with
/// the matching verifier presented at the same redirect URI.
/// </remarks>
public sealed record AuthorizationCode(string Code, string CodeVerifier, string RedirectUri);
