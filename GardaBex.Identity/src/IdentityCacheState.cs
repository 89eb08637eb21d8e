/*
 * Pairs the stored refresh token with its identity metadata; either may be null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaBex.Identity;

/// <summary>
/// The state machine counts the cache as signed in only when both members are non-null.
/// </summary>
public sealed record IdentityCacheState(string? RefreshToken, IdentityMeta? Meta);
