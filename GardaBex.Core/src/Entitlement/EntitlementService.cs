/*
 * Derives the user's entitlement from the identity state machine and the current billing claim,
 * and caches it together with its capabilities. The state is recomputed whenever either source
 * raises its change event or Reevaluate is called. Recomputation runs under a lock and replaces
 * the cached state only when the new one differs by value. It then logs the transition and raises
 * Changed outside the lock. Dispose stops further recomputation and detaches from both sources.
 */
using GardaBex.Billing;
using GardaBex.Identity;
using Serilog;

namespace GardaBex.Core.Entitlement;

public sealed class EntitlementService : IEntitlementService, IDisposable
{
    /// <summary>
    /// Grace period added to the billing period end for statuses that are neither active, trialing
    /// nor cancelled; a period ending at T gives a SoftWarn deadline of T plus three days.
    /// </summary>
    public static readonly TimeSpan SoftWarnWindow = TimeSpan.FromDays(3);

    private readonly IdentityStateMachine _stateMachine;
    private readonly IBillingService _billingService;
    private readonly IClock _clock;
    private readonly ILogger _logger;
    private readonly object _gate = new();

    private EntitlementState _current;
    private Capabilities _capabilities;
    private bool _disposed;

    public EntitlementService(
        IdentityStateMachine stateMachine,
        IBillingService billingService,
        IClock? clock = null,
        ILogger? logger = null)
    {
        _stateMachine = stateMachine;
        _billingService = billingService;
        _clock = clock ?? SystemClock.Instance;
        _logger = (logger ?? new LoggerConfiguration().CreateLogger()).ForContext<EntitlementService>();

        // The initial state is computed before subscribing, so no event is raised for it;
        // subscribers only hear about later transitions.
        _current = Recompute();
        _capabilities = DeriveCapabilities(_current);

        stateMachine.StateChanged += OnIdentityChanged;
        billingService.Changed += OnBillingChanged;
    }

    public EntitlementState Current => _current;

    public Capabilities Capabilities => _capabilities;

    public event EventHandler? Changed;

    /// <summary>
    /// Nothing here reacts to time passing on its own. A cancelled period running out or a SoftWarn
    /// deadline passing is only picked up when an event arrives or this is called.
    /// </summary>
    public void Reevaluate() => RecomputeAndRaise();

    private EntitlementState Recompute()
    {
        if (_stateMachine.Current is not IdentityState.SignedIn)
        {
            return new EntitlementState.Locked(LockedReason.NotSignedIn);
        }

        var claim = _billingService.Current;
        if (claim is null || claim.Status == SubscriptionStatus.None)
        {
            return new EntitlementState.Locked(LockedReason.NoSubscription);
        }

        if (claim.Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing)
        {
            return EntitlementState.Entitled.Instance;
        }

        if (claim.Status == SubscriptionStatus.Canceled)
        {
            // A cancelled subscription keeps access strictly until its
            // already-paid period ends; lapse is immediate past that point
            // rather than waiting for a webhook to flip the status first.
            return claim.CurrentPeriodEnd.UtcDateTime > _clock.UtcNow
                ? EntitlementState.Entitled.Instance
                : new EntitlementState.Locked(LockedReason.NoSubscription);
        }

        // PastDue, or a lapsed subscription the server has not yet reported
        // Canceled: soft-warn for the grace window after the already-paid
        // (or most recently attempted) period end before locking.
        var deadline = claim.CurrentPeriodEnd + SoftWarnWindow;
        // PastDue with a period end of T is SoftWarn (deadline T plus three days) at T plus two
        // days, and becomes Locked(PaymentLapsed) once that deadline is reached.
        return _clock.UtcNow < deadline.UtcDateTime
            ? new EntitlementState.SoftWarn(claim.Status, deadline)
            : new EntitlementState.Locked(LockedReason.PaymentLapsed);
    }

    public static Capabilities DeriveCapabilities(EntitlementState state) => state switch
    {
        EntitlementState.Entitled or EntitlementState.SoftWarn => Capabilities.Full,
        _ => Capabilities.Free,
    };

    private void OnIdentityChanged(object? sender, EventArgs e) => RecomputeAndRaise();

    private void OnBillingChanged(object? sender, EventArgs e) => RecomputeAndRaise();

    private void RecomputeAndRaise()
    {
        EntitlementState oldState, newState;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            newState = Recompute();
            // Records compare by value, so a recomputed SoftWarn with the same status and
            // deadline, or the shared Entitled instance, produces no log entry and no event.
            if (Equals(_current, newState))
            {
                return;
            }

            oldState = _current;
            _current = newState;
            _capabilities = DeriveCapabilities(newState);
        }

        // Logging and the Changed event run outside the lock, on whichever thread raised the
        // triggering event or called Reevaluate.
        _logger.Information(
            "Entitlement {Previous} → {Next}.", FormatState(oldState), FormatState(newState));

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string FormatState(EntitlementState state) => state switch
    {
        EntitlementState.Entitled => nameof(EntitlementState.Entitled),
        EntitlementState.SoftWarn s => $"{nameof(EntitlementState.SoftWarn)}({s.Status}, deadline={s.Deadline:o})",
        EntitlementState.Locked l => $"{nameof(EntitlementState.Locked)}({l.Reason})",
        _ => state.GetType().Name,
    };

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Once set, any later recomputation returns early, including one racing with the
            // unsubscription below.
            _disposed = true;
        }

        _stateMachine.StateChanged -= OnIdentityChanged;
        _billingService.Changed -= OnBillingChanged;
    }
}
