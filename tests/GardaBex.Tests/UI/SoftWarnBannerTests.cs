/*
 * Drives the payment-warning banner through the real identity state machine, billing service and
 * entitlement service, with an HTTP stub in place of the worker. The stub reads each access token
 * as a number of days and answers with a past-due subscription whose period ended that many days
 * before _now. Each new token therefore yields a different warning, which lets the test check that
 * dismissal holds only for the warning it was given for.
 */
using System.Globalization;
using GardaBex.Billing;
using GardaBex.Core.Entitlement;
using GardaBex.Identity;
using GardaBex.Tests.Identity;
using GardaBex.UI.Lock;

namespace GardaBex.Tests.UI;

/// <summary>
/// The payment-warning banner over the real entitlement and billing services; the worker's /me
/// answer is a past-due subscription whose period ended as many days ago as the access token says.
/// </summary>
public sealed class SoftWarnBannerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gbx-ui-lock-").FullName;
    /// <summary>
    /// Captured once, so the period end the stub sends and the deadline the test expects are built
    /// from the same instant.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Banner_shows_for_a_payment_warning_and_stays_dismissed_until_a_different_one()
    {
        // The bearer token's parameter ("1" or "2") becomes the day count, and the "O" format
        // writes the period end as a round-trip ISO timestamp.
        var http = new HttpClient(new StubHandler(req => Task.FromResult(StubHandler.Json(200,
            $$$"""{"subscription":{"status":"past_due","plan":"pro","paddleSubscriptionId":"sub_1","currentPeriodEnd":"{{{PeriodEnd(req.Headers.Authorization!.Parameter!):O}}}","customerId":"ctm_1"}}"""))));
        var machine = new IdentityStateMachine(new IdentityCache(_dir));
        var settings = new PaddleSettings("https://worker.example.test");
        using var billing = new BillingService(machine, new PortalLauncher(settings, http), settings, http);
        using var entitlement = new EntitlementService(machine, billing, GardaBex.Core.SystemClock.Instance);
        var banner = new SoftWarnBannerViewModel(entitlement, billing, TestBoard.Log);
        // Before sign-in there is no subscription state, so the banner starts hidden.
        Assert.False(banner.IsVisible);

        machine.OnSignIn(new IdentityClaims("a@example.test", "u1"), _now.UtcDateTime);
        machine.OnAccessTokenObtained("1");
        await TestBoard.Until(() => banner.IsVisible);
        // The deadline is the period end plus EntitlementService.SoftWarnWindow, shown as a local
        // date in dd.MM.yyyy form.
        Assert.Equal(("Your last subscription payment failed.", $"Update payment by {Deadline("1")} to keep access."),
            (banner.BodyText, banner.DeadlineText));

        banner.DismissCommand.Execute(null);
        Assert.False(banner.IsVisible);

        // A new token gives a period end two days back, which is a different warning, so the
        // banner shows again despite the earlier dismissal.
        machine.OnAccessTokenObtained("2");
        await TestBoard.Until(() => banner.IsVisible);
        Assert.Equal($"Update payment by {Deadline("2")} to keep access.", banner.DeadlineText);
    }

    private DateTimeOffset PeriodEnd(string daysAgo) => _now.AddDays(-int.Parse(daysAgo));

    /// <summary>
    /// Mirrors the banner's deadline: period end plus the soft-warn window, converted to local time
    /// and formatted with the invariant culture.
    /// </summary>
    private string Deadline(string daysAgo) =>
        (PeriodEnd(daysAgo) + EntitlementService.SoftWarnWindow).LocalDateTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
}
