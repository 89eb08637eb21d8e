using System.Text;

namespace GardaBex.Tests.Identity;

internal static class TestJwt
{
    /// <summary>An unsigned JWT carrying the given JSON payload; the parsers read claims without verifying.</summary>
    public static string With(string payloadJson) =>
        $"{Base64Url(Encoding.UTF8.GetBytes("""{"alg":"none","typ":"JWT"}"""))}.{Base64Url(Encoding.UTF8.GetBytes(payloadJson))}.";

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
