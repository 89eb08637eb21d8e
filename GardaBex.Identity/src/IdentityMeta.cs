/*
 * Holds the identity details saved alongside the refresh token.
 */
namespace GardaBex.Identity;

public sealed record IdentityMeta(
    string Email,
    string UserId,
    DateTime LastVerifiedAt,
    int SchemaVersion)
{
    /// <summary>
    /// Sign-in stamps new metadata with this value.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}
