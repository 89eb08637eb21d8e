using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using GardaBex.Identity;
using Serilog;

namespace GardaBex.Billing;

/// <summary>
/// Production implementation of <see cref="IBillingService"/>. Holds the latest <see cref="SubscriptionClaim"/> and re-reads
/// it from the Worker's <c>GET /me</c> endpoint once at construction and on every
/// <see cref="IdentityStateMachine.AccessTokenChanged"/>.
/// </summary>
public sealed class BillingService : IBillingService, IDisposable
{
    private readonly IdentityStateMachine _stateMachine;
    private readonly PortalLauncher _portalLauncher;
    private readonly PaddleSettings _settings;
    private readonly HttpClient _httpClient;
    private readonly IDeviceIdProvider? _deviceIdProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// Written from background continuations and read by the UI without a lock; every write goes
    /// through UpdateCurrent so Changed fires at most once per distinct value.
    /// </summary>
    private SubscriptionClaim? _current;
    private bool _disposed;

    public BillingService(
        IdentityStateMachine stateMachine,
        PortalLauncher portalLauncher,
        PaddleSettings settings,
        HttpClient httpClient,
        ILogger? logger = null,
        IDeviceIdProvider? deviceIdProvider = null)
    {
        _stateMachine = stateMachine;
        _portalLauncher = portalLauncher;
        _settings = settings;
        _httpClient = httpClient;
        _deviceIdProvider = deviceIdProvider;
        // Without a logger a bare configuration with no sinks is created, so log calls are
        // accepted and go nowhere.
        _logger = (logger ?? new LoggerConfiguration().CreateLogger()).ForContext<BillingService>();

        // Subscribe before seeding so a token change during the first fetch still triggers its own
        // recompute.
        _stateMachine.AccessTokenChanged += OnAccessTokenChanged;
        // Seed once from the current state. Subsequent recomputes are driven by AccessTokenChanged.
        _ = RecomputeAsync();
    }

    /// <inheritdoc />
    public SubscriptionClaim? Current => _current;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public async Task OpenPortalAsync(CancellationToken ct = default)
    {
        // Both the state check and the token check are needed: a SignedIn state may still carry no
        // token, and LaunchAsync would reject an empty one anyway.
        if (_stateMachine.Current is not IdentityState.SignedIn)
        {
            throw new InvalidOperationException(
                "OpenPortalAsync requires a signed-in user.");
        }

        // The desktop fetches the hosted portal URL (never persisted) and opens the system browser.
        var clerkToken = _stateMachine.LatestAccessToken;
        if (string.IsNullOrEmpty(clerkToken))
        {
            throw new InvalidOperationException(
                "OpenPortalAsync requires a current Clerk access token.");
        }

        // Failures from the Worker or browser propagate to the caller; the delayed refreshes below
        // are only scheduled after a successful launch.
        await _portalLauncher.LaunchAsync(clerkToken, ct).ConfigureAwait(false);

        // The user may change the subscription in the hosted portal. Re-fetch /me twice after the
        // launch so such changes are picked up without a new sign-in.
        _ = ScheduleDelayedRecomputeAsync(TimeSpan.FromSeconds(15));
        // Two fire-and-forget refreshes, at 15 s and 60 s, catch both quick and slower portal
        // edits. Neither takes the caller's token, so cancelling OpenPortalAsync does not stop
        // them.
        _ = ScheduleDelayedRecomputeAsync(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Errors are swallowed and logged here because nothing awaits this task.
    /// </summary>
    private async Task ScheduleDelayedRecomputeAsync(TimeSpan delay)
    {
        try
        {
            // No cancellation token is passed, so the delay also runs after Dispose.
            await Task.Delay(delay).ConfigureAwait(false);
            await RecomputeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Post-portal delayed /me refresh failed.");
        }
    }

    private void OnAccessTokenChanged(object? sender, EventArgs e)
    {
        // Fire-and-forget: overlapping recomputes can finish out of order, and the last to
        // complete sets Current.
        _ = RecomputeAsync();
    }

    /// <summary>
    /// The token is read once at the start, so a fetch already in flight uses the token that was
    /// current when it began.
    /// </summary>
    private async Task RecomputeAsync()
    {
        // Without a token there is no signed-in user, so there is no subscription.
        var token = _stateMachine.LatestAccessToken;
        if (string.IsNullOrEmpty(token))
        {
            // Clearing on a missing token is deliberate, unlike the error path below, which keeps
            // the old value.
            UpdateCurrent(null);
            return;
        }

        try
        {
            var next = await FetchMeAsync(token).ConfigureAwait(false);
            UpdateCurrent(next);
        }
        catch (Exception ex)
        {
            // Keep the previous value on transient failures so the UI does not flicker to null
            // during a momentary Worker / DNS hiccup.
            _logger.Warning(ex, "Subscription fetch from Worker /me failed; preserving last known value ({HadValue}).", _current is not null);
        }
    }

    /// <summary>
    /// Record value equality means an identical snapshot from a repeat fetch raises no event.
    /// </summary>
    private void UpdateCurrent(SubscriptionClaim? next)
    {
        // Only notify subscribers when the snapshot actually changes.
        if (Equals(_current, next)) return;
        _current = next;
        // Raised on whichever thread completed the fetch; subscribers that touch the UI must
        // marshal themselves.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fetches the current subscription snapshot from the Worker's <c>GET /me</c> endpoint, sending the Clerk session
    /// JWT as a bearer token and the persisted device id as <c>X-Device-Id</c>.
    /// </summary>
    private async Task<SubscriptionClaim?> FetchMeAsync(string token)
    {
        // WorkerUrl is concatenated as given, so a trailing slash yields a double slash in the
        // path.
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{_settings.WorkerUrl}/me");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (_deviceIdProvider != null)
        {
            // A null or empty id just omits the header; the request still goes out.
            var deviceId = await _deviceIdProvider.GetDeviceIdAsync().ConfigureAwait(false);
            if (!string.IsNullOrEmpty(deviceId))
            {
                req.Headers.Add("X-Device-Id", deviceId);
            }
        }

        using var res = await _httpClient.SendAsync(req).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            // The response body goes into the exception message, and through RecomputeAsync into
            // the warning log.
            throw new HttpRequestException($"Worker /me returned {(int)res.StatusCode}: {body}");
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(body);
        }
        catch (JsonException jsonEx)
        {
            throw new InvalidOperationException($"Worker /me returned malformed JSON: {body}", jsonEx);
        }

        using (doc)
        {
            // A missing or null subscription means free / no Paddle subscription.
            if (!doc.RootElement.TryGetProperty("subscription", out var subRoot) || subRoot.ValueKind == JsonValueKind.Null)
            {
                // Null here means free tier, and UpdateCurrent will clear any previous paid
                // snapshot.
                return null;
            }

            var status = MapStatus(subRoot.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null);
            if (status == SubscriptionStatus.None)
            {
                // An unknown status is treated like no subscription rather than as an error.
                return null;
            }

            // GetString throws InvalidOperationException for a non-string JSON value; the caller
            // logs that as a failed fetch and keeps the old value.
            var plan = subRoot.TryGetProperty("plan", out var planEl) ? planEl.GetString() ?? "" : "";
            var subId = subRoot.TryGetProperty("paddleSubscriptionId", out var idEl) ? idEl.GetString() ?? "" : "";
            var customerId = subRoot.TryGetProperty("customerId", out var custEl) ? custEl.GetString() ?? "" : "";
            // A missing or unparseable date becomes DateTimeOffset.MinValue, so consumers must not
            // read that as a real period end.
            var periodEnd = subRoot.TryGetProperty("currentPeriodEnd", out var periodEl) &&
                DateTimeOffset.TryParse(periodEl.GetString(), out var parsed)
                ? parsed
                : DateTimeOffset.MinValue;

            return new SubscriptionClaim(status, plan, subId, periodEnd, customerId);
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

    public void Dispose()
    {
        // Only detaches the event; in-flight and delayed recomputes may still update Current and
        // raise Changed afterwards.
        if (_disposed) return;
        _disposed = true;
        _stateMachine.AccessTokenChanged -= OnAccessTokenChanged;
    }
}
