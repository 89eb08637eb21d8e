namespace GardaBex.Billing;

/// <summary>
/// Minimal subscription surface exposed to the UI.
/// </summary>
public interface IBillingService
{
    /// <summary>Latest subscription snapshot fetched from the Worker's <c>GET /me</c> endpoint, or <c>null</c> for free / no active paid subscription.</summary>
    SubscriptionClaim? Current { get; }

    /// <summary>Fires whenever <see cref="Current"/> changes.</summary>
    event EventHandler? Changed;

    /// <summary>
    /// Fetches the hosted billing / portal URL from the Worker and opens the system browser.
    /// The fetched URL is never persisted; <see cref="Current"/> is re-fetched twice shortly
    /// afterwards. Requires a signed-in Clerk user.
    /// </summary>
    Task OpenPortalAsync(CancellationToken ct = default);
}
