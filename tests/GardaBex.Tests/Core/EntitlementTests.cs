/*
 * Drives EntitlementService through the identity state machine and a BillingService whose /me
 * answers come from a StubHandler keyed by access token, with the clock pinned to a fixed instant.
 * Each step changes sign-in or the token, then waits for the entitlement state and capability set
 * that should follow. Two more theories cover which personalization fields need an upgrade and how
 * many sessions hold an active slot.
 */
using GardaBex.Billing;
using GardaBex.Core;
using GardaBex.Core.Entitlement;
using GardaBex.Identity;
using GardaBex.Tests.Identity;
using static GardaBex.Core.Entitlement.EntitlementState;

namespace GardaBex.Tests.Core;

public sealed class EntitlementTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 6, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Directory.CreateTempSubdirectory("gbx-core-ent-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Pins the time that every entitlement decision is measured against.
    /// </summary>
    private sealed class Clock : GardaBex.Core.IClock
    {
        public DateTime UtcNow => Now.UtcDateTime;
    }

    /// <summary>
    /// Builds a /me body for one status and period end; the triple-dollar raw string lets single
    /// JSON braces stand as text.
    /// </summary>
    private static string Me(string status, DateTimeOffset periodEnd) =>
        $$$"""{"subscription":{"status":"{{{status}}}","plan":"pro","paddleSubscriptionId":"sub_1","currentPeriodEnd":"{{{periodEnd:O}}}","customerId":"ctm_1"}}""";

    [Fact]
    public void Entitlement_follows_sign_in_and_the_subscription_and_sets_the_capabilities()
    {
        // The worker's /me answer is chosen by the access token, so each token is one subscription state.
        var me = new Dictionary<string, string>
        {
            ["active"] = Me("active", Now.AddDays(20)),
            ["past-due"] = Me("past_due", Now.AddDays(-1)),
            ["lapsed"] = Me("past_due", Now.AddDays(-4)),
            ["cancelled-running"] = Me("canceled", Now.AddDays(5)),
            ["cancelled-ended"] = Me("canceled", Now.AddDays(-1)),
        };
        var http = new HttpClient(new StubHandler(req => Task.FromResult(StubHandler.Json(200, me[req.Headers.Authorization!.Parameter!]))));
        var machine = new IdentityStateMachine(new IdentityCache(_dir));
        var settings = new PaddleSettings("https://worker.example.test");
        using var billing = new BillingService(machine, new PortalLauncher(settings, http), settings, http);
        using var entitlement = new EntitlementService(machine, billing, new Clock());

        void Expect(EntitlementState state, Capabilities capabilities)
        {
            // The state arrives asynchronously after billing refetches, so the check spins for up
            // to five seconds.
            Assert.True(SpinWait.SpinUntil(() => Equals(entitlement.Current, state), TimeSpan.FromSeconds(5)), $"{state} expected, {entitlement.Current} found");
            // Checked by reference, so the capabilities must be the shared Free or Full instance.
            Assert.Same(capabilities, entitlement.Capabilities);
        }

        Expect(new Locked(LockedReason.NotSignedIn), Capabilities.Free);
        machine.OnSignIn(new IdentityClaims("a@example.test", "u1"), Now.UtcDateTime);
        // Signed in but with no token fetched yet, there is no subscription to grant anything.
        Expect(new Locked(LockedReason.NoSubscription), Capabilities.Free);
        machine.OnAccessTokenObtained("active");
        Expect(Entitled.Instance, Capabilities.Full);
        machine.OnAccessTokenObtained("past-due");
        // Past due since one day ago still grants full use, with a warning until two days from
        // now, three days after the period end; four days past due is beyond that and locks.
        Expect(new SoftWarn(SubscriptionStatus.PastDue, Now.AddDays(2)), Capabilities.Full);
        machine.OnAccessTokenObtained("lapsed");
        Expect(new Locked(LockedReason.PaymentLapsed), Capabilities.Free);
        // A cancelled subscription keeps full use until its period end, five days away here; once
        // that end has passed it locks as having no subscription.
        machine.OnAccessTokenObtained("cancelled-running");
        Expect(Entitled.Instance, Capabilities.Full);
        machine.OnAccessTokenObtained("cancelled-ended");
        Expect(new Locked(LockedReason.NoSubscription), Capabilities.Free);
        machine.OnSignOut();
        Expect(new Locked(LockedReason.NotSignedIn), Capabilities.Free);
    }

    /// <summary>
    /// Foreground is the only field here that needs an upgrade while locked; size, family and high
    /// contrast never do, and Background needs none once unlocked.
    /// </summary>
    [Theory]
    [InlineData(PersonalizationField.Foreground, false, true)]
    [InlineData(PersonalizationField.FontSize, false, false)]
    [InlineData(PersonalizationField.FontFamily, false, false)]
    [InlineData(PersonalizationField.HighContrastOverride, false, false)]
    [InlineData(PersonalizationField.Background, true, false)]
    public void Only_cosmetic_fields_wait_for_an_upgrade(PersonalizationField field, bool unlocked, bool requiresUpgrade)
    {
        Assert.Equal(requiresUpgrade, PersonalizationPolicy.RequiresUpgrade(field, unlocked));
    }

    /// <summary>
    /// Stopped and Errored do not count toward the cap while the other listed statuses do. The free
    /// cap allows a start at zero active but not at one, while the full cap still allows one at
    /// three.
    /// </summary>
    [Theory]
    [InlineData(0, true, true, SessionStatus.Stopped, SessionStatus.Errored)]
    [InlineData(1, false, true, SessionStatus.Stopped, SessionStatus.Errored, SessionStatus.WaitingForPermission)]
    [InlineData(3, false, true, SessionStatus.Starting, SessionStatus.Running, SessionStatus.Working)]
    public void Stopped_and_errored_sessions_free_their_slot(int active, bool freeCanStart, bool fullCanStart, params SessionStatus[] statuses)
    {
        var count = SessionCapPolicy.CountActive(statuses);
        Assert.Equal(active, count);
        Assert.Equal((freeCanStart, fullCanStart),
            (SessionCapPolicy.CanStart(count, Capabilities.Free.MaxActiveSessions), SessionCapPolicy.CanStart(count, Capabilities.Full.MaxActiveSessions)));
    }
}
