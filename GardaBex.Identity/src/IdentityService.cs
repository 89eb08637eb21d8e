/*
 * Runs the interactive sign-in and sign-out on top of the cache and the state machine. SignInAsync
 * waits for an authorization code from the sign-in flow and exchanges it for tokens. It then reads
 * the user's claims from the id token, requires a refresh token, saves that token with fresh
 * metadata to the cache, and only then moves the state machine to signed-in. SignOut clears the
 * cache and moves the state machine to signed-out. Any exception from the flow, the exchange or
 * the parser passes to the caller before anything is saved.
 */
using Serilog;

namespace GardaBex.Identity;

public sealed class IdentityService
{
    private readonly ClerkSignInFlow signInFlow;
    private readonly IClerkOAuthClient oauthClient;
    private readonly IIdentityCache cache;
    private readonly IdentityStateMachine stateMachine;
    private readonly IClock clock;
    private readonly ILogger logger;

    public IdentityService(
        ClerkSignInFlow signInFlow,
        IClerkOAuthClient oauthClient,
        IIdentityCache cache,
        IdentityStateMachine stateMachine,
        IClock? clock = null,
        ILogger? logger = null)
    {
        this.signInFlow = signInFlow;
        this.oauthClient = oauthClient;
        this.cache = cache;
        this.stateMachine = stateMachine;
        this.clock = clock ?? SystemClock.Instance;
        // Without a supplied logger, it builds one from an empty Serilog configuration, which has
        // no sinks, so log calls go nowhere.
        this.logger = (logger ?? new LoggerConfiguration().CreateLogger())
            .ForContext<IdentityService>();
    }

    public async Task<IdentityClaims> SignInAsync(
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        this.logger.Information("Sign-in flow starting.");

        // The timeout limits only the wait for the browser callback, not the token exchange that
        // follows.
        var code = await this.signInFlow.AwaitAuthorizationCodeAsync(timeout, ct).ConfigureAwait(false);
        var tokens = await this.oauthClient.ExchangeAsync(code, ct).ConfigureAwait(false);

        // The id token is the only source of the user's claims, so sign-in stops here, before
        // anything is cached, when it is missing.
        if (string.IsNullOrEmpty(tokens.IdToken))
        {
            throw new SignInFailedException(
                "Clerk's token response did not include an id_token. " +
                "Ensure the OAuth application has the 'openid' scope enabled " +
                "and that ClerkSettings.Scope requests it.");
        }

        var claims = AccessTokenParser.Parse(tokens.IdToken);

        // Without a refresh token the session cannot be restored or refreshed later, so nothing is
        // saved and the state stays unchanged.
        if (string.IsNullOrEmpty(tokens.RefreshToken))
        {
            throw new SignInFailedException(
                "Clerk's token response did not include a refresh_token. " +
                "Verify the OAuth client is configured as a public client with the 'offline_access' scope enabled.");
        }

        // The single timestamp taken here goes to both the cache and the state machine, so both
        // start the same grace and refresh windows.
        var meta = new IdentityMeta(
            Email: claims.Email,
            UserId: claims.UserId,
            LastVerifiedAt: this.clock.UtcNow,
            SchemaVersion: IdentityMeta.CurrentSchemaVersion);

        // The cache is written before the state machine is told, so StateChanged handlers already
        // find the new token and metadata in the cache.
        this.cache.Save(tokens.RefreshToken, meta);
        this.stateMachine.OnSignIn(claims, meta.LastVerifiedAt);

        // An access token is optional here. When it is missing, LatestAccessToken keeps its
        // previous value.
        if (!string.IsNullOrEmpty(tokens.AccessToken))
        {
            this.stateMachine.OnAccessTokenObtained(tokens.AccessToken);
        }

        this.logger.Information("Sign-in flow complete for Clerk user {UserId}.", claims.UserId);
        return claims;
    }

    public void SignOut()
    {
        this.logger.Information("Sign-out: clearing local identity cache.");
        this.cache.Clear();
        this.stateMachine.OnSignOut();
    }
}
