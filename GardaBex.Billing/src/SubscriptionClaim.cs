namespace GardaBex.Billing;

/// <summary>
/// Paddle subscription status as encoded in the Worker subscription snapshot. Lowercase variants are
/// normalized through an explicit switch in <see cref="BillingService"/>; unknown or blank values
/// fall back to <see cref="None"/>.
/// </summary>
public enum SubscriptionStatus
{
    /// <summary>
    /// None is the default value (0), so an uninitialized status reads as no subscription.
    /// </summary>
    None,
    Trialing,
    Active,
    PastDue,
    Paused,
    Canceled,
}

/// <summary>
/// Desktop-side shape of the Worker-served subscription snapshot. Produced by
/// <see cref="SubscriptionClaimParser"/> from the <c>subscription</c> JWT claim and
/// by <see cref="BillingService"/> from the <c>GET /me</c> response body.
/// </summary>
public sealed record SubscriptionClaim(
    SubscriptionStatus Status,
    string Plan,
    string PaddleSubscriptionId,
    DateTimeOffset CurrentPeriodEnd,
    string CustomerId);
