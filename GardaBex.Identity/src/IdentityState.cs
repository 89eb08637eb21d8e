/*
 * Models the two identity states as records, so states compare by value.
 */
namespace GardaBex.Identity;

public abstract record IdentityState
{
    protected IdentityState() { }

    public sealed record SignedOut : IdentityState
    {
        public static readonly SignedOut Instance = new();
        /// <summary>
        /// With the constructor private, Instance is the only SignedOut value.
        /// </summary>
        private SignedOut() { }
    }

    public sealed record SignedIn(
        IdentityClaims Claims,
        DateTime LastVerifiedAt) : IdentityState;
}
