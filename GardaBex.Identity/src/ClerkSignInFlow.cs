using System.Linq;
using System.Security.Cryptography;
using Serilog;

namespace GardaBex.Identity;

/// <summary>
/// Orchestrates the OAuth 2.0 + PKCE authorization-code flow against
/// Clerk's standard OAuth endpoints:
///
/// <list type="number">
/// <item>Generate the PKCE pair + a CSRF state token + the loopback listener's <c>http://127.0.0.1:{port}/callback</c> URI.</item>
/// <item>Launch the user's default browser at <c>{OAuthAuthorizeUrl}?response_type=code&amp;client_id=...&amp;redirect_uri=...&amp;scope=...&amp;state=...&amp;code_challenge=...&amp;code_challenge_method=S256</c>.</item>
/// <item>Wait for Clerk to redirect the browser back to <c>http://127.0.0.1:{port}/callback?code=...&amp;state=...</c>; the listener hands back the auth code.</item>
/// </list>
///
/// The token-endpoint half lives in <see cref="IClerkOAuthClient"/>;
/// it's split out for unit-test seam isolation.
/// </summary>
/// <remarks>
/// Loopback + system browser, RFC 8252 (OAuth 2.0 for Native Apps) §7.3.
/// </remarks>
public sealed class ClerkSignInFlow
{
    private readonly ClerkSettings _settings;
    private readonly IBrowserLauncher _browserLauncher;
    private readonly ILoopbackHttpListenerFactory _listenerFactory;
    private readonly ILogger _logger;

    public ClerkSignInFlow(
        ClerkSettings settings,
        IBrowserLauncher? browserLauncher = null,
        ILoopbackHttpListenerFactory? listenerFactory = null,
        ILogger? logger = null)
    {
        _settings = settings;
        _browserLauncher = browserLauncher ?? new DefaultBrowserLauncher();
        _listenerFactory = listenerFactory ?? new DefaultLoopbackHttpListenerFactory();
        _logger = (logger ?? new LoggerConfiguration().CreateLogger()).ForContext<ClerkSignInFlow>();
    }

    /// <summary>
    /// Drive the loopback + browser half of the flow, returning the
    /// authorization code Clerk handed back along with the PKCE verifier +
    /// the redirect URI we used. Caller feeds those into
    /// <see cref="IClerkOAuthClient.ExchangeAsync"/> for the token half.
    /// </summary>
    public async Task<AuthorizationCode> AwaitAuthorizationCodeAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // A fresh verifier and state on every attempt, so a callback from an earlier attempt
        // cannot complete this one.
        var pkce = PkceCodeGenerator.Generate();
        var state = GenerateState();

        // The listener is created before the browser launches so the port is bound and the
        // redirect URI is known when the authorize URL is built.
        var listener = _listenerFactory.Create();
        string redirectUri;
        try
        {
            redirectUri = listener.CallbackUri;
            var authorizeUrl = BuildAuthorizeUrl(redirectUri, pkce.Challenge, state);

            _logger.Information(
                "Sign-in: launching browser to Clerk authorize endpoint; loopback listening at {RedirectUri} (timeout={Timeout}s).",
                redirectUri,
                (int)timeout.TotalSeconds);
            _browserLauncher.Launch(authorizeUrl);

            LoopbackCallback callback;
            try
            {
                // Both the timeout and caller cancellation surface here as
                // OperationCanceledException and are reported the same way, as a cancelled
                // sign-in.
                callback = await listener.WaitForCallbackAsync(timeout, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.Warning("Sign-in: loopback listener timed out before browser callback arrived.");
                throw new SignInCancelledException(
                    "Sign-in was cancelled (loopback listener timed out before the browser callback arrived).");
            }

            _logger.Information(
                "Sign-in: loopback callback received (code-present={CodePresent}, state-matches={StateMatches}, error={Error}).",
                !string.IsNullOrEmpty(callback.Code),
                callback.State == state,
                callback.Error ?? "<none>");

            // Checked in order: provider error first, then state, then code, so an error callback
            // without state still reports the provider's reason.
            if (!string.IsNullOrEmpty(callback.Error))
            {
                throw new SignInFailedException($"Clerk returned an OAuth error: {callback.Error}");
            }
            // Plain string equality; a missing state on the callback never matches the generated
            // one.
            if (callback.State != state)
            {
                // Either a stale browser tab or an attacker fishing the loopback;
                // either way, the right answer is fail-closed.
                throw new SignInFailedException(
                    "Loopback callback state mismatch — possible CSRF or stale browser tab.");
            }
            if (string.IsNullOrEmpty(callback.Code))
            {
                throw new SignInFailedException("Loopback callback completed but no authorization code was present.");
            }

            // Verifier and redirect URI must reach the token exchange unchanged, or the provider
            // rejects the code.
            return new AuthorizationCode(callback.Code, pkce.Verifier, redirectUri);
        }
        finally
        {
            // Disposed on every exit path, freeing the loopback port even after timeouts or
            // failures.
            listener?.Dispose();
        }
    }

    /// <summary>
    /// Build the Clerk OAuth authorize URL per
    /// https://openid.net/specs/openid-connect-core-1_0.html
    /// §3.1.2.1.
    /// </summary>
    private string BuildAuthorizeUrl(string redirectUri, string codeChallenge, string state)
    {
        var parameters = new (string k, string v)[]
        {
            ("response_type", "code"),
            ("client_id", _settings.ClientId),
            ("redirect_uri", redirectUri),
            ("scope", _settings.Scope),
            ("state", state),
            ("code_challenge", codeChallenge),
            ("code_challenge_method", "S256"),
        };
        // Both keys and values are percent-escaped, so the scope's spaces become %20 and the
        // redirect URI's colons and slashes are encoded.
        var query = string.Join("&", parameters.Select(p =>
            $"{Uri.EscapeDataString(p.k)}={Uri.EscapeDataString(p.v)}"));
        return $"{_settings.OAuthAuthorizeUrl}?{query}";
    }

    private static string GenerateState()
    {
        // RFC 4648 §5 base64url, padding-free.
        var bytes = RandomNumberGenerator.GetBytes(32);
        // 32 random bytes give 44 base64 chars with one '=', leaving 43 URL-safe characters after
        // trimming.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
