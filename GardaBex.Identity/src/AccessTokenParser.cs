using System.IdentityModel.Tokens.Jwt;

namespace GardaBex.Identity;

/// <summary>
/// Decodes a Clerk OAuth access_token JWT and plucks out the <c>email</c>
/// and <c>sub</c> claims the rest of the app identifies the user by.
/// </summary>
/// <remarks>
/// Pure logic, no I/O, no signature verification — the API is the only
/// authoritative verifier; this app just needs to read claims for its
/// own display + identity-cache logic.
/// </remarks>
public static class AccessTokenParser
{
    /// <summary>
    /// Reads claims only; an expired or forged token still parses. Throws ArgumentException for
    /// null or blank input and InvalidOperationException for anything else unusable.
    /// </summary>
    public static IdentityClaims Parse(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new ArgumentException("Access token is empty.", nameof(accessToken));
        }

        var handler = new JwtSecurityTokenHandler();
        JwtSecurityToken jwt;
        try
        {
            // ReadJwtToken signals a malformed token with ArgumentException, which is rethrown so
            // callers see one exception type for bad tokens.
            jwt = handler.ReadJwtToken(accessToken);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidOperationException("Access token is not a well-formed JWT.", ex);
        }

        // Both claims are mandatory; a token missing either is rejected rather than yielding a
        // partial identity.
        var sub = FindClaim(jwt, "sub")
                  ?? throw new InvalidOperationException(
                      "Access token is missing the required 'sub' claim.");
        var email = FindClaim(jwt, "email")
                    ?? throw new InvalidOperationException(
                        "Access token is missing the required 'email' claim. Configure the Clerk OAuth application to include 'email' in the access token.");

        return new IdentityClaims(Email: email, UserId: sub);
    }

    /// <summary>
    /// Return the value of the first claim whose type matches exactly, or null.
    /// </summary>
    private static string? FindClaim(JwtSecurityToken jwt, string type)
    {
        foreach (var claim in jwt.Claims)
        {
            // Ordinal, case-sensitive match on the raw claim type, and the first match wins if the
            // token repeats a claim.
            if (string.Equals(claim.Type, type, StringComparison.Ordinal))
            {
                return claim.Value;
            }
        }
        return null;
    }
}
