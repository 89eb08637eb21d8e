namespace GardaBex.Core.Entitlement;

/// <summary>Why a paid surface is locked.</summary>
public enum LockedReason
{
    /// <summary>
    /// Explicit numbers fix each reason's value; keep them stable when adding reasons.
    /// </summary>
    NotSignedIn = 0,
    NoSubscription = 1,
    PaymentLapsed = 2,
}
