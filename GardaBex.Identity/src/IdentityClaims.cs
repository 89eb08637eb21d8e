namespace GardaBex.Identity;

/// <summary>
/// Email + Clerk user id extracted from a Clerk OAuth access_token JWT.
/// The <c>UserId</c> comes from the standard <c>sub</c> claim.
/// </summary>
public sealed record IdentityClaims(string Email, string UserId);
