/*
 * Keeps the current identity state in memory and raises events when it changes. At construction it
 * restores a signed-in state from the cache if the cache holds both a refresh token and metadata
 * verified within GracePeriod. Sessions expire seven days after LastVerifiedAt, and a refresh
 * becomes due one hour after it. StateChanged fires only on a real change, and AccessTokenChanged
 * fires only when the in-memory access token changes; the access token is never written to the
 * cache.
 */
namespace GardaBex.Identity;

public sealed class IdentityStateMachine
{
    private readonly IIdentityCache cache;
    private readonly IClock clock;
    private IdentityState state;
    private string? latestAccessToken;

    public IdentityStateMachine(IIdentityCache cache, IClock? clock = null)
    {
        this.cache = cache;
        this.clock = clock ?? SystemClock.Instance;
        // Runs after clock is assigned, because hydration reads it. Because the state is set
        // directly, no StateChanged event fires for the starting state.
        this.state = this.HydrateFromCache();
    }

    public IdentityState Current => this.state;

    public event EventHandler? StateChanged;

    public string? LatestAccessToken => this.latestAccessToken;

    public event EventHandler? AccessTokenChanged;

    public void OnSignIn(IdentityClaims claims, DateTime lastVerifiedAt)
    {
        this.Transition(new IdentityState.SignedIn(claims, lastVerifiedAt));
    }

    public void OnSignOut()
    {
        this.cache.Clear();
        // Handlers run after the token is cleared, and before StateChanged, so they see it as
        // null.
        var accessTokenChanged = this.latestAccessToken is not null;
        this.latestAccessToken = null;
        if (accessTokenChanged)
        {
            this.AccessTokenChanged?.Invoke(this, EventArgs.Empty);
        }
        this.Transition(IdentityState.SignedOut.Instance);
    }

    public void OnAccessTokenObtained(string accessToken)
    {
        // An empty token is ignored and does not clear a token held earlier.
        if (string.IsNullOrEmpty(accessToken))
        {
            return;
        }

        // Receiving the same token again raises no event.
        if (string.Equals(this.latestAccessToken, accessToken, StringComparison.Ordinal))
        {
            return;
        }

        this.latestAccessToken = accessToken;
        this.AccessTokenChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rebuilds the state from the cache rather than from arguments, so the new LastVerifiedAt is
    /// whatever the cache now holds.
    /// </summary>
    public void OnRefreshSuccess()
    {
        var cacheState = this.cache.Load();
        if (cacheState.Meta is null || cacheState.RefreshToken is null)
        {
            this.Transition(IdentityState.SignedOut.Instance);
            return;
        }

        this.Transition(new IdentityState.SignedIn(
            new IdentityClaims(cacheState.Meta.Email, cacheState.Meta.UserId),
            cacheState.Meta.LastVerifiedAt));
    }

    /// <summary>
    /// A failed refresh does not sign out by itself; sign-out happens only once the grace period
    /// has run out.
    /// </summary>
    public void OnRefreshFailure()
    {
        this.TryExpireGrace();
    }

    public void TryExpireGrace()
    {
        if (this.state is not IdentityState.SignedIn signedIn)
        {
            return;
        }

        var sinceVerified = this.clock.UtcNow - signedIn.LastVerifiedAt;
        // Example: last verified 8 days ago gives 8d ≥ 7d, so the cache is cleared and the state
        // becomes SignedOut; at 6 days nothing changes.
        if (sinceVerified >= GracePeriod)
        {
            this.cache.Clear();
            this.Transition(IdentityState.SignedOut.Instance);
        }
    }

    /// <summary>
    /// Example: verified 90 minutes ago gives true, 30 minutes ago gives false; this is always
    /// false while signed out.
    /// </summary>
    public bool IsRefreshDue
    {
        get
        {
            if (this.state is not IdentityState.SignedIn signedIn)
            {
                return false;
            }

            var sinceVerified = this.clock.UtcNow - signedIn.LastVerifiedAt;
            return sinceVerified >= RefreshAfter;
        }
    }

    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    public static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(1);

    private IdentityState HydrateFromCache()
    {
        var cacheState = this.cache.Load();
        if (cacheState.Meta is null || cacheState.RefreshToken is null)
        {
            return IdentityState.SignedOut.Instance;
        }

        var sinceVerified = this.clock.UtcNow - cacheState.Meta.LastVerifiedAt;
        // Applies the same seven-day limit at startup and removes stale cache entries.
        if (sinceVerified >= GracePeriod)
        {
            this.cache.Clear();
            return IdentityState.SignedOut.Instance;
        }

        return new IdentityState.SignedIn(
            new IdentityClaims(cacheState.Meta.Email, cacheState.Meta.UserId),
            cacheState.Meta.LastVerifiedAt);
    }

    private void Transition(IdentityState newState)
    {
        // Records compare by value, so entering SignedOut again, or a SignedIn with equal members,
        // raises no event.
        if (Equals(this.state, newState))
        {
            return;
        }

        this.state = newState;
        this.StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
