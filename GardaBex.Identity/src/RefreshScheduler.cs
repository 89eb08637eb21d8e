/*
 * Refreshes the cached identity with its stored refresh token, either when the state machine
 * reports a refresh is due or when forced. Each attempt loads the cache, calls the OAuth client,
 * and saves the resulting token with a new LastVerifiedAt. It then reports success or failure to
 * the state machine, whose state decides when the next refresh is due.
 */
using Serilog;

namespace GardaBex.Identity;

public sealed class RefreshScheduler
{
    private readonly IdentityStateMachine _stateMachine;
    private readonly IClerkOAuthClient _oauthClient;
    private readonly IIdentityCache _cache;
    private readonly IClock _clock;
    private readonly ILogger _logger;

    public RefreshScheduler(
        IdentityStateMachine stateMachine,
        IClerkOAuthClient oauthClient,
        IIdentityCache cache,
        ILogger logger,
        IClock? clock = null)
    {
        _stateMachine = stateMachine;
        _oauthClient = oauthClient;
        _cache = cache;
        _logger = logger.ForContext<RefreshScheduler>();
        _clock = clock ?? SystemClock.Instance;
    }

    /// <summary>
    /// Performs a refresh if the state machine says it's due.
    /// </summary>
    public Task TickAsync(CancellationToken ct = default)
        => RefreshCoreAsync(forced: false, ct);

    /// <summary>
    /// Performs a refresh regardless of whether it's due.
    /// </summary>
    public Task ForceRefreshAsync(CancellationToken ct = default)
        => RefreshCoreAsync(forced: true, ct);

    private async Task RefreshCoreAsync(bool forced, CancellationToken ct)
    {
        // A tick does nothing unless a refresh is due; forcing skips this check but not the cache
        // check below.
        if (!forced && !_stateMachine.IsRefreshDue) return;

        var loaded = _cache.Load();
        // With no token or no metadata there is nothing to refresh, and no failure is reported.
        if (loaded.RefreshToken is null || loaded.Meta is null) return;

        try
        {
            var response = await _oauthClient.RefreshAsync(loaded.RefreshToken, ct).ConfigureAwait(false);
            // When the reply carries no new refresh token, the loaded one is kept, so the value
            // saved here is never null.
            var newRefreshToken = string.IsNullOrEmpty(response.RefreshToken)
                ? loaded.RefreshToken
                : response.RefreshToken;

            var updatedMeta = loaded.Meta with { LastVerifiedAt = _clock.UtcNow };
            _cache.Save(newRefreshToken, updatedMeta);
            _stateMachine.OnRefreshSuccess();

            if (!string.IsNullOrEmpty(response.AccessToken))
                _stateMachine.OnAccessTokenObtained(response.AccessToken);

            _logger.Debug("Identity refresh succeeded; LastVerifiedAt bumped.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being reported to the state machine
            // as a refresh failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Identity refresh failed; staying silent if within grace window.");
            _stateMachine.OnRefreshFailure();
        }
    }
}
