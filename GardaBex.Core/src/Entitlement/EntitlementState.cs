/*
 * A closed set of entitlement outcomes as records, so states compare by value; Entitled is one
 * shared instance behind a private constructor.
 */
using GardaBex.Billing;

namespace GardaBex.Core.Entitlement;

public enum LockedReason
{
    NotSignedIn,
    NoSubscription,
    PaymentLapsed,
}

public abstract record EntitlementState
{
    public sealed record Entitled
        : EntitlementState
    {
        public static readonly Entitled Instance = new();
        private Entitled() { }
    }

    public sealed record SoftWarn(SubscriptionStatus Status, DateTimeOffset Deadline) : EntitlementState;

    public sealed record Locked(LockedReason Reason) : EntitlementState;
}
