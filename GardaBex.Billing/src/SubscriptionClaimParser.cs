using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;

namespace GardaBex.Billing;

/// <summary>
/// Parses subscription snapshots from a Clerk session JWT.
/// This parser reads the JWT payload directly and returns a <see cref="SubscriptionClaim"/>
/// without validating the signature.
/// </summary>
public static class SubscriptionClaimParser
{
    /// <summary>
    /// Parses the subscription claim from a Clerk access token.
    /// The <c>subscription</c> claim is a JSON string containing
    /// <c>{ status, plan, paddleSubscriptionId, currentPeriodEnd, customerId }</c>.
    /// A <c>subscription</c> object nested in <c>public_metadata</c> is also accepted.
    /// </summary>
    public static SubscriptionClaim? Parse(string accessToken)
    {
        // Blank or whitespace tokens return null, the same result as a token without a
        // subscription.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        // ReadJwtToken only decodes the token; nothing from this result should be trusted for
        // access decisions without separate validation.
        var handler = new JwtSecurityTokenHandler();
        JwtSecurityToken jwt;
        try
        {
            jwt = handler.ReadJwtToken(accessToken);
        }
        catch (ArgumentException)
        {
            // A malformed token makes ReadJwtToken throw ArgumentException, which is mapped to
            // null, not rethrown.
            return null;
        }

        // Primary path: flat subscription claim holding the JSON-encoded subscription object.
        string? subJson = null;

        // Claims are scanned in token order and the first match wins, so when a token has both
        // shapes, whichever appears first is used.
        foreach (var claim in jwt.Claims)
        {
            if (string.Equals(claim.Type, "subscription", StringComparison.Ordinal))
            {
                subJson = claim.Value;
                break;
            }

            if (string.Equals(claim.Type, "public_metadata", StringComparison.Ordinal))
            {
                // Legacy shape: subscription nested in public_metadata.
                try
                {
                    // A JSON-null nested subscription is skipped, so a later flat "subscription"
                    // claim can still win.
                    using var doc = JsonDocument.Parse(claim.Value);
                    if (doc.RootElement.TryGetProperty("subscription", out var subNode) &&
                        subNode.ValueKind != JsonValueKind.Null)
                    {
                        subJson = subNode.GetRawText();
                        break;
                    }
                }
                catch (JsonException)
                {
                    // Malformed public_metadata; continue scanning other claims.
                }
            }
        }

        // An empty flat claim value is treated the same as an absent one.
        if (string.IsNullOrEmpty(subJson))
        {
            return null;
        }

        try
        {
            using var subDoc = JsonDocument.Parse(subJson);
            var root = subDoc.RootElement;

            // Non-string values make GetString throw InvalidOperationException, which the
            // JsonException catch below does not handle.
            var status = MapStatus(root.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null);
            if (status == SubscriptionStatus.None)
            {
                return null;
            }

            var plan = root.TryGetProperty("plan", out var planEl) ? planEl.GetString() ?? "" : "";
            var subId = root.TryGetProperty("paddleSubscriptionId", out var idEl) ? idEl.GetString() ?? "" : "";
            var customerId = root.TryGetProperty("customerId", out var custEl) ? custEl.GetString() ?? "" : "";
            var periodEnd = root.TryGetProperty("currentPeriodEnd", out var periodEl) &&
                DateTimeOffset.TryParse(periodEl.GetString(), out var parsed)
                ? parsed
                : DateTimeOffset.MinValue;

            return new SubscriptionClaim(status, plan, subId, periodEnd, customerId);
        }
        catch (JsonException)
        {
            // Only parse errors are mapped to null here; other exceptions propagate to the caller.
            return null;
        }
    }

    /// <summary>
    /// Paddle emits lowercase status strings. Normalize through an explicit switch so a malformed or
    /// unexpected value yields <see cref="SubscriptionStatus.None"/> rather than throwing.
    /// </summary>
    private static SubscriptionStatus MapStatus(string? raw) => raw switch
    {
        "trialing" => SubscriptionStatus.Trialing,
        "active" => SubscriptionStatus.Active,
        "past_due" => SubscriptionStatus.PastDue,
        "paused" => SubscriptionStatus.Paused,
        "canceled" => SubscriptionStatus.Canceled,
        _ => SubscriptionStatus.None,
    };
}
