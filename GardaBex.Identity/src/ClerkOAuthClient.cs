/*
 * Posts OAuth form requests to the configured token URL and turns the JSON reply into a
 * TokenResponse. ExchangeAsync and RefreshAsync each build a form body for one grant type and pass
 * it to PostFormAsync. PostFormAsync logs the call and sends it. It throws SignInFailedException
 * on a non-success status, a null body or a missing access token, and logs then rethrows any
 * exception raised while sending.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace GardaBex.Identity;

public sealed class ClerkOAuthClient : IClerkOAuthClient
{
    private readonly ClerkSettings _settings;
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;

    public ClerkOAuthClient(ClerkSettings settings, HttpClient? httpClient = null, ILogger? logger = null)
    {
        _settings = settings;
        _httpClient = httpClient ?? new HttpClient();
        // With no logger given, a Serilog configuration with no sinks is built, so log calls are
        // discarded. ForContext tags entries with this class.
        _logger = (logger ?? new LoggerConfiguration().CreateLogger()).ForContext<ClerkOAuthClient>();
    }

    public Task<TokenResponse> ExchangeAsync(AuthorizationCode authCode, CancellationToken ct = default)
    {
        // The verifier must be the one whose challenge went on the authorize URL, and redirect_uri
        // must match that request exactly, so both come from the same AuthorizationCode.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = authCode.Code,
            ["redirect_uri"] = authCode.RedirectUri,
            ["client_id"] = _settings.ClientId,
            ["code_verifier"] = authCode.CodeVerifier,
        };
        // grantType is passed separately only for the log line, so no form values (codes,
        // verifiers, tokens) are ever logged.
        return PostFormAsync(form, grantType: "authorization_code", ct);
    }

    public Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        // A refresh carries no redirect_uri or code_verifier; only the stored refresh token and
        // the client id.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = _settings.ClientId,
        };
        return PostFormAsync(form, grantType: "refresh_token", ct);
    }

    private async Task<TokenResponse> PostFormAsync(
        Dictionary<string, string> form, string grantType, CancellationToken ct)
    {
        _logger.Information(
            "OAuth: POST {Endpoint} grant_type={GrantType}",
            _settings.OAuthTokenUrl, grantType);

        // FormUrlEncodedContent percent-encodes each value; a loopback redirect URI's ':' and '/'
        // become %3A and %2F.
        using var content = new FormUrlEncodedContent(form);
        HttpResponseMessage response;
        try
        {
            response = await _httpClient
                .PostAsync(_settings.OAuthTokenUrl, content, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(
                ex,
                "OAuth: POST {Endpoint} threw before getting a response.",
                _settings.OAuthTokenUrl);
            // A bare throw keeps the original exception and stack, so an
            // OperationCanceledException from ct reaches callers as cancellation.
            throw;
        }

        // Disposes the response on every exit below, including both throws.
        using var _ = response;
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read so it appears in both the log and the exception message.
            var errorBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.Warning(
                "OAuth: {Endpoint} returned {StatusCode} {Reason}; body={Body}",
                _settings.OAuthTokenUrl,
                (int)response.StatusCode,
                response.ReasonPhrase,
                errorBody);
            throw new SignInFailedException(
                $"Clerk token endpoint returned {(int)response.StatusCode} {response.ReasonPhrase}: {errorBody}");
        }

        // ReadFromJsonAsync yields null when the body is the JSON literal null.
        var dto = await response.Content.ReadFromJsonAsync<TokenResponseDto>(ct).ConfigureAwait(false)
            ?? throw new SignInFailedException("Clerk token response was empty.");
        // A reply without access_token still deserializes, leaving AccessToken null, so it is
        // checked here.
        if (string.IsNullOrEmpty(dto.AccessToken))
        {
            throw new SignInFailedException("Clerk token response missing access_token.");
        }

        // Only the access token's length and presence flags are logged, never token values.
        _logger.Information(
            "OAuth: {Endpoint} returned {StatusCode} (access-token-length={AccessLen}, id-token-present={IdPresent}, refresh-token-present={RefreshPresent}, expires-in={ExpiresIn}s).",
            _settings.OAuthTokenUrl,
            (int)response.StatusCode,
            dto.AccessToken.Length,
            !string.IsNullOrEmpty(dto.IdToken),
            !string.IsNullOrEmpty(dto.RefreshToken),
            dto.ExpiresIn);

        return new TokenResponse(
            AccessToken: dto.AccessToken,
            IdToken: dto.IdToken,
            RefreshToken: dto.RefreshToken,
            ExpiresIn: dto.ExpiresIn);
    }

    /// <summary>
    /// Maps the endpoint's snake_case fields. A missing expires_in deserializes as 0.
    /// </summary>
    private sealed record TokenResponseDto(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("id_token")] string? IdToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);
}
