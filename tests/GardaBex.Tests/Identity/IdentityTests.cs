using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using GardaBex.Identity;
using Serilog.Core;
using static GardaBex.Tests.Identity.StubHandler;

namespace GardaBex.Tests.Identity;

public sealed class IdentityTests
{
    private static readonly ClerkSettings Settings = new("https://auth.example.test/oauth/authorize", "https://auth.example.test/oauth/token", "client-1");
    private static readonly DateTime T0 = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly IdentityClaims Claims = new("ada@example.test", "user_1");

    private static MemoryIdentityCache CacheVerifiedAt(DateTime at) => new() { State = new("rt-1", new IdentityMeta(Claims.Email, Claims.UserId, at, 1)) };

    [Fact]
    public async Task Sign_in_hands_back_the_redirected_code_and_exchanges_it()
    {
        string? authorizeUrl = null;
        Task<string>? page = null;
        var browser = new LambdaBrowser(url =>
        {
            // Plays the provider: redirects the browser back to the loopback listener.
            authorizeUrl = url;
            var q = HttpUtility.ParseQueryString(new Uri(url).Query);
            page = new HttpClient().GetStringAsync($"{q["redirect_uri"]}?code=c%2F1&state={Uri.EscapeDataString(q["state"]!)}");
        });
        NameValueCollection? form = null;
        var idToken = TestJwt.With("""{"sub":"user_1","email":"ada@example.test"}""");
        var tokenEndpoint = new StubHandler(async req =>
        {
            form = HttpUtility.ParseQueryString(await req.Content!.ReadAsStringAsync());
            return Json(200, $$"""{"access_token":"at-1","id_token":"{{idToken}}","refresh_token":"rt-1","expires_in":3600}""");
        });
        var cache = new MemoryIdentityCache();
        var machine = new IdentityStateMachine(cache, new FixedClock(T0));
        var service = new IdentityService(new ClerkSignInFlow(Settings, browser), new ClerkOAuthClient(Settings, new HttpClient(tokenEndpoint)), cache, machine, new FixedClock(T0));

        var claims = await service.SignInAsync(TimeSpan.FromSeconds(10));

        Assert.Contains("You're signed in", await page!);
        var authorize = HttpUtility.ParseQueryString(new Uri(authorizeUrl!).Query);
        Assert.Equal(("authorization_code", "c/1", "client-1", authorize["redirect_uri"]), (form!["grant_type"], form["code"], form["client_id"], form["redirect_uri"]));
        Assert.Equal(authorize["code_challenge"], TestJwt.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"]!))));
        Assert.Equal(Claims, claims);
        Assert.Equal(new IdentityState.SignedIn(Claims, T0), machine.Current);
        Assert.Equal(("rt-1", "at-1"), (cache.State.RefreshToken, machine.LatestAccessToken));
    }

    [Theory]
    [InlineData("""{"access_token":"at-2","refresh_token":"rt-2"}""", "rt-2")]
    [InlineData("""{"access_token":"at-2"}""", "rt-1")]
    public async Task Due_refresh_renews_the_sign_in_and_rotates_the_refresh_token_when_given(string answer, string refreshTokenAfter)
    {
        var clock = new FixedClock(T0.AddHours(2));
        var cache = CacheVerifiedAt(T0);
        var machine = new IdentityStateMachine(cache, clock);
        NameValueCollection? form = null;
        var client = new ClerkOAuthClient(Settings, new HttpClient(new StubHandler(async req =>
        {
            form = HttpUtility.ParseQueryString(await req.Content!.ReadAsStringAsync());
            return Json(200, answer);
        })));

        await new RefreshScheduler(machine, client, cache, Logger.None, clock).TickAsync();

        Assert.Equal(("refresh_token", "rt-1", "client-1"), (form!["grant_type"], form["refresh_token"], form["client_id"]));
        Assert.Equal((refreshTokenAfter, clock.UtcNow), (cache.State.RefreshToken, cache.State.Meta!.LastVerifiedAt));
        Assert.Equal(new IdentityState.SignedIn(Claims, clock.UtcNow), machine.Current);
        Assert.Equal("at-2", machine.LatestAccessToken);
        Assert.False(machine.IsRefreshDue);
    }

    [Theory]
    [InlineData(400, """{"error":"invalid_grant"}""", 3, true)]
    [InlineData(200, """{"id_token":"x"}""", 6, true)]
    [InlineData(503, "", 7, false)]
    public async Task Failed_refresh_keeps_the_sign_in_only_within_the_grace_period(int status, string answer, int days, bool signedIn)
    {
        var clock = new FixedClock(T0);
        var cache = CacheVerifiedAt(T0);
        var machine = new IdentityStateMachine(cache, clock);
        clock.UtcNow = T0.AddDays(days);
        var client = new ClerkOAuthClient(Settings, new HttpClient(new StubHandler(_ => Task.FromResult(Json(status, answer)))));

        await new RefreshScheduler(machine, client, cache, Logger.None, clock).TickAsync();

        Assert.Equal(signedIn ? new IdentityState.SignedIn(Claims, T0) : IdentityState.SignedOut.Instance, machine.Current);
        Assert.Equal(signedIn ? "rt-1" : null, cache.State.RefreshToken);
    }

    [Theory]
    [InlineData(6, true)]
    [InlineData(7, false)]
    public void State_machine_restores_within_grace_dedupes_tokens_and_signs_out(int days, bool signedIn)
    {
        var cache = CacheVerifiedAt(T0);
        var machine = new IdentityStateMachine(cache, new FixedClock(T0.AddDays(days)));
        Assert.Equal(signedIn ? new IdentityState.SignedIn(Claims, T0) : IdentityState.SignedOut.Instance, machine.Current);
        Assert.Equal(signedIn ? "rt-1" : null, cache.State.RefreshToken);

        var events = new List<string>();
        machine.StateChanged += (_, _) => events.Add("state");
        machine.AccessTokenChanged += (_, _) => events.Add("token");
        machine.OnAccessTokenObtained("at");
        machine.OnAccessTokenObtained("at");
        machine.OnSignOut();

        Assert.Equal(signedIn ? ["token", "token", "state"] : ["token", "token"], events);
        Assert.Equal((IdentityState.SignedOut.Instance, null, null), (machine.Current, machine.LatestAccessToken, cache.State.RefreshToken));
    }

    [Theory]
    [InlineData("""{"sub":"user_1"}""", typeof(InvalidOperationException))]
    [InlineData("""{"email":"ada@example.test"}""", typeof(InvalidOperationException))]
    [InlineData("not-a-jwt", typeof(InvalidOperationException))]
    [InlineData(" ", typeof(ArgumentException))]
    public void Access_token_without_both_claims_is_rejected(string tokenOrPayload, Type error)
    {
        var token = tokenOrPayload.StartsWith('{') ? TestJwt.With(tokenOrPayload) : tokenOrPayload;
        Assert.Throws(error, () => AccessTokenParser.Parse(token));
    }
}
