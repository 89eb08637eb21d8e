/*
 * Tests the billing side. A BillingService, fed by the identity state machine, fetches the
 * worker's /me answer for each new access token and turns it into the current subscription claim.
 * A parser reads a subscription claim straight from a JWT. A device id is read from disk or
 * created there, then kept. The /me test routes every request through a StubHandler that records
 * the Authorization and X-Device-Id headers, so it can check both the order of the fetches and
 * that every fetch carries the same device id.
 */
using GardaBex.Billing;
using GardaBex.Identity;
using GardaBex.Persistence;
using GardaBex.Tests.Identity;
using static GardaBex.Tests.Identity.StubHandler;

namespace GardaBex.Tests.Billing;

public sealed class BillingTests : IDisposable
{
    /// <summary>
    /// The /me body for an active subscription; its fields match Paid one for one, so a correct
    /// mapping makes the snapshot equal to Paid.
    /// </summary>
    private const string PaidMe = """{"subscription":{"status":"active","plan":"pro","paddleSubscriptionId":"sub_1","currentPeriodEnd":"2025-07-01T00:00:00Z","customerId":"ctm_1"}}""";
    private static readonly SubscriptionClaim Paid = new(SubscriptionStatus.Active, "pro", "sub_1", new DateTimeOffset(2025, 7, 1, 0, 0, 0, TimeSpan.Zero), "ctm_1");
    private readonly string _dir = Directory.CreateTempSubdirectory("gbx-billing-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Each unpaid body (a null subscription, no subscription key, or an incomplete status) must
    /// map to no claim at all.
    /// </summary>
    [Theory]
    [InlineData("""{"subscription":null}""")]
    [InlineData("{}")]
    [InlineData("""{"subscription":{"status":"incomplete","plan":"pro"}}""")]
    public async Task Snapshot_follows_me_for_each_access_token(string unpaidMe)
    {
        // Filled from the handler, which can run off the test thread, hence the lock when adding.
        var requests = new List<(string? Auth, string? Device)>();
        var worker = new StubHandler(req =>
        {
            Assert.Equal("https://worker.example.test/me", req.RequestUri!.ToString());
            lock (requests) requests.Add((req.Headers.Authorization?.ToString(), req.Headers.TryGetValues("X-Device-Id", out var d) ? d.Single() : null));
            // Only "paid-token" gets the active body; any other token gets the theory's unpaid
            // body.
            return Task.FromResult(Json(200, req.Headers.Authorization!.Parameter == "paid-token" ? PaidMe : unpaidMe));
        });
        // The real cache over an empty folder loads as signed out without touching DPAPI.
        var machine = new IdentityStateMachine(new IdentityCache(_dir));
        // The service is built after this token is set, so its first snapshot has to come from the
        // token the machine already holds.
        machine.OnAccessTokenObtained("paid-token");
        var devices = new DeviceIdProvider(DefaultFileSystem.Instance, Path.Combine(_dir, "device.json"));
        var settings = new PaddleSettings("https://worker.example.test");
        var http = new HttpClient(worker);

        using var billing = new BillingService(machine, new PortalLauncher(settings, http), settings, http, deviceIdProvider: devices);
        // The fetch runs asynchronously; the spin waits up to five seconds for the first snapshot
        // before comparing it with Paid.
        Assert.True(SpinWait.SpinUntil(() => billing.Current is not null, TimeSpan.FromSeconds(5)));
        Assert.Equal(Paid, billing.Current);

        // Swapping the token must trigger a second fetch whose unpaid answer clears the snapshot
        // back to null.
        machine.OnAccessTokenObtained("free-token");
        Assert.True(SpinWait.SpinUntil(() => billing.Current is null, TimeSpan.FromSeconds(5)));
        var deviceId = await devices.GetDeviceIdAsync();
        // Exactly two requests, in token order, each with its bearer token and the same device id
        // the provider returns now.
        Assert.Equal([("Bearer paid-token", deviceId), ("Bearer free-token", deviceId)], requests);
    }

    /// <summary>
    /// The claim may be a JSON object or a JSON string holding one, and may sit at the top level or
    /// under public_metadata. A null under public_metadata falls back to the top-level claim. A
    /// capitalised status, an empty string, a missing claim or a non-JWT all give no claim.
    /// </summary>
    [Theory]
    [InlineData("""{"sub":"u","subscription":"{\"status\":\"trialing\",\"plan\":\"pro\",\"currentPeriodEnd\":\"2025-07-01T00:00:00Z\"}"}""", SubscriptionStatus.Trialing)]
    [InlineData("""{"sub":"u","public_metadata":{"subscription":{"status":"past_due","plan":"pro","currentPeriodEnd":"2025-07-01T00:00:00Z"}}}""", SubscriptionStatus.PastDue)]
    [InlineData("""{"sub":"u","public_metadata":{"subscription":null},"subscription":{"status":"canceled","plan":"pro","currentPeriodEnd":"2025-07-01T00:00:00Z"}}""", SubscriptionStatus.Canceled)]
    [InlineData("""{"sub":"u","subscription":{"status":"Active","plan":"pro"}}""", null)]
    [InlineData("""{"sub":"u","subscription":""}""", null)]
    [InlineData("""{"sub":"u"}""", null)]
    [InlineData("not-a-jwt", null)]
    public void Subscription_claim_is_read_from_the_token(string payloadOrToken, SubscriptionStatus? status)
    {
        // Payloads starting with a brace are wrapped into a JWT; "not-a-jwt" is passed as it is.
        var token = payloadOrToken.StartsWith('{') ? TestJwt.With(payloadOrToken) : payloadOrToken;
        var claim = SubscriptionClaimParser.Parse(token);
        Assert.Equal(status, claim?.Status);
        // Every parsed case carries plan "pro" and the same period end, so any non-null claim must
        // match both.
        if (claim is not null) Assert.Equal(("pro", new DateTimeOffset(2025, 7, 1, 0, 0, 0, TimeSpan.Zero)), (claim.Plan, claim.CurrentPeriodEnd));
    }

    /// <summary>
    /// A missing, unparsable or non-GUID file yields a fresh GUID; a braced, upper-case GUID is
    /// kept and returned in lowercase hyphenated form.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("garbage", null)]
    [InlineData("""{"DeviceId":"not-a-guid"}""", null)]
    [InlineData("""{"DeviceId":"{0F8FAD5B-D9CB-469F-A165-70867728950E}"}""", "0f8fad5b-d9cb-469f-a165-70867728950e")]
    public async Task Device_id_stays_the_same_across_reads(string? existingFile, string? expected)
    {
        var path = Path.Combine(_dir, "data", "device.json");
        if (existingFile is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, existingFile);
        }

        var first = await new DeviceIdProvider(DefaultFileSystem.Instance, path).GetDeviceIdAsync();

        Assert.True(Guid.TryParse(first, out _));
        if (expected is not null) Assert.Equal(expected, first);
        // A second, separate provider must return the same id, so the first read has to persist
        // it, even when the test never created the data folder.
        Assert.Equal(first, await new DeviceIdProvider(DefaultFileSystem.Instance, path).GetDeviceIdAsync());
    }
}
