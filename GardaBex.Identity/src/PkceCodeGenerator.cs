/*
 * Makes a PKCE pair for the S256 method: a random verifier, and a challenge that is the verifier's
 * SHA-256 hash, both as unpadded base64url text.
 */
using System.Security.Cryptography;
using System.Text;

namespace GardaBex.Identity;

public sealed record PkceCode(string Verifier, string Challenge)
{
    public const string Method = "S256";
};

public static class PkceCodeGenerator
{
    public static PkceCode Generate()
    {
        // 64 random bytes give 88 base64 characters, or 86 once the two '=' pads are trimmed. That
        // is within PKCE's 43–128 character limit.
        var verifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(64));
        var challenge = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return new PkceCode(verifier, challenge);
    }

    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
