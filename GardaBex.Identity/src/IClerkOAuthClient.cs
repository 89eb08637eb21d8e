/*
 * Declares the OAuth token-endpoint contract for exchanging an authorization code or a refresh
 * token. Both calls return a TokenResponse bound from the endpoint's snake_case JSON fields.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace GardaBex.Identity;

/// <summary>
/// Every token is nullable because a response may leave any of them out, so callers must check
/// before use.
/// </summary>
public sealed record TokenResponse(
    [property: JsonPropertyName("access_token")] string? AccessToken,
    [property: JsonPropertyName("id_token")] string? IdToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

public interface IClerkOAuthClient
{
    Task<TokenResponse> ExchangeAsync(AuthorizationCode authCode, CancellationToken ct = default);
    Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct = default);
}
