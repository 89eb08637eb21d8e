using System.Globalization;
using GardaBex.Billing;
using GardaBex.Core.Entitlement;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;

namespace GardaBex.UI.Account;

/// <summary>
/// The compact subscription/account panel model. Reflects the Stripe
/// subscription state — exposed on the client as <see cref="SubscriptionClaim"/> via
/// <see cref="IBillingService.Current"/> — plus the soft-warn window, and a Manage
/// command backed by <see cref="IBillingService.OpenPortalAsync"/> for real
/// (non-internal) subscriptions (Stripe-portal-only).
///
/// This screen is the subscription SURFACE only. It renders the known claim and
/// warning states; the panel is hidden outside the entitled states and its body is
/// empty while no claim is held.
/// </summary>
public sealed partial class SubscriptionViewModel : ObservableObject
{
    private readonly IBillingService _billingService;
    private readonly IEntitlementService _entitlementService;
    private readonly DispatcherQueue _dispatcher;

    /// <summary>
    /// True only in the entitled states (Entitled and the soft-warn
    /// window) — everything else hides the whole panel. Drives the panel host's
    /// visibility.
    /// </summary>
    [ObservableProperty]
    private bool isVisible;

    /// <summary>False until a claim arrives — drives the panel's empty body.</summary>
    [ObservableProperty]
    private bool hasSubscription;

    /// <summary>
    /// Human subscription status (e.g. "Active", "Past due"), or empty before a claim
    /// exists.
    /// </summary>
    [ObservableProperty]
    private string statusLabel = string.Empty;

    /// <summary>Human plan/product name (e.g. "Quarterly"), or empty before a claim exists.</summary>
    [ObservableProperty]
    private string planLabel = string.Empty;

    /// <summary>
    /// Renewal/end date label (e.g. "Renews 12.12.2026" or "Ends on 12.12.2026"), or
    /// empty before a claim or without a known period end.
    /// </summary>
    [ObservableProperty]
    private string renewalLabel = string.Empty;

    /// <summary>True when a real subscription is past due or paused.</summary>
    [ObservableProperty]
    private bool isWarning;

    /// <summary>The red soft-warn line; empty unless <see cref="HasWarningLine"/>.</summary>
    [ObservableProperty]
    private string warningLine = string.Empty;

    /// <summary>True only during the soft-renewal-failure window — drives the red line.</summary>
    [ObservableProperty]
    private bool hasWarningLine;

    /// <summary>
    /// True when "Manage subscription" may act: a claim exists and it is a real
    /// subscription, not the internal grant. The internal grant has no Stripe
    /// customer, so Manage stays disabled for it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ManageCommand))]
    private bool canManage;

    /// <summary>True while the portal session is being created/opened.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ManageCommand))]
    private bool isBusy;

    /// <summary>Inline note from the last Manage attempt; empty when there is none.</summary>
    [ObservableProperty]
    private string status = string.Empty;

    public SubscriptionViewModel(IBillingService billingService, IEntitlementService entitlementService)
    {
        _billingService = billingService;
        _entitlementService = entitlementService;
        // Captured here because the billing and entitlement events may fire on any thread and
        // Reflect must run on this one.
        _dispatcher = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("SubscriptionViewModel must be constructed on a UI thread with a DispatcherQueue available.");
        _billingService.Changed += OnBillingChanged;
        _entitlementService.Changed += OnEntitlementChanged;
        // Initial reflect so properties are valid before the first Changed event arrives.
        Reflect();
    }

    /// <summary>
    /// Async because <see cref="IBillingService.OpenPortalAsync"/> calls the Worker
    /// then hands the portal URL to the user's browser.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInvokeManage))]
    private async Task ManageAsync()
    {
        // Clear the previous note first so a successful retry does not leave an old error showing.
        Status = string.Empty;
        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the property setters in the
            // handlers and finally block rely on.
            await _billingService.OpenPortalAsync().ConfigureAwait(true);
        }
        catch (InvalidOperationException invalidEx)
        {
            // The internal-grant "contact support" case: no Stripe
            // customer, so the portal cannot open this install — a support-path
            // message, not a failure.
            Status = invalidEx.Message;
        }
        catch (Exception ex)
        {
            // Unreachable Worker, no signed-in account, or an unparseable response:
            // an honest inline note rather than a silently empty screen.
            Status = ex.Message;
        }
        finally
        {
            // In finally so the command is re-enabled on every path; a stuck IsBusy would disable
            // Manage for good.
            IsBusy = false;
        }
    }

    private bool CanInvokeManage()
    {
        return CanManage && !IsBusy;
    }

    private void OnBillingChanged(object? sender, EventArgs e)
    {
        // The event may fire on any thread, so marshal the reflect to the UI thread.
        _ = _dispatcher.TryEnqueue(Reflect);
    }

    private void OnEntitlementChanged(object? sender, EventArgs e)
    {
        _ = _dispatcher.TryEnqueue(Reflect);
    }

    private void Reflect()
    {
        var entitlement = _entitlementService.Current;
        // Computed before the claim check, so visibility follows entitlement even when no claim is
        // loaded.
        IsVisible = entitlement is EntitlementState.Entitled or EntitlementState.SoftWarn;

        var claim = _billingService.Current;
        if (claim is null)
        {
            HasSubscription = false;
            StatusLabel = string.Empty;
            PlanLabel = string.Empty;
            RenewalLabel = string.Empty;
            IsWarning = false;
            HasWarningLine = false;
            WarningLine = string.Empty;
            CanManage = false;
            // CanManage already notifies the command, but setting an unchanged value raises
            // nothing; this explicit call keeps CanExecute fresh regardless.
            ManageCommand.NotifyCanExecuteChanged();
            return;
        }

        HasSubscription = true;
        // Ordinal match on the exact logical name; any other plan value, including unknown ones,
        // counts as a real subscription and stays manageable.
        var isInternal = string.Equals(claim.Plan, "internal_v1", StringComparison.Ordinal);
        // Internal grant: named "Team account" rather than by date, and no
        // Stripe-backed renewal/manage path exists to describe.
        StatusLabel = isInternal ? "Active" : FormatStatus(claim.Status);
        PlanLabel = isInternal ? "Team account" : FormatPlan(claim.Plan);
        RenewalLabel = isInternal ? string.Empty : FormatRenewal(claim.Status, claim.CurrentPeriodEnd);
        // The pattern binds as "Status is (PastDue or Paused)", so internal grants never warn.
        IsWarning = !isInternal && claim.Status is SubscriptionStatus.PastDue or SubscriptionStatus.Paused;
        CanManage = !isInternal;

        // The red line depends on the entitlement state, not on claim status, so a PastDue claim
        // outside SoftWarn shows no line. Example: period end 12.12.2026 and deadline 19.12.2026
        // give "Renewal failed on 12.12.2026. Update payment by 19.12.2026 to keep access."
        if (_entitlementService.Current is EntitlementState.SoftWarn softWarn)
        {
            HasWarningLine = true;
            WarningLine =
                $"Renewal failed on {FormatDate(claim.CurrentPeriodEnd)}. " +
                $"Update payment by {FormatDate(softWarn.Deadline)} to keep access.";
        }
        else
        {
            HasWarningLine = false;
            WarningLine = string.Empty;
        }

        ManageCommand.NotifyCanExecuteChanged();
    }

    private static string FormatStatus(SubscriptionStatus status)
    {
        return status switch
        {
            SubscriptionStatus.Trialing => "Trial",
            SubscriptionStatus.Active => "Active",
            SubscriptionStatus.PastDue => "Past due",
            SubscriptionStatus.Paused => "Paused",
            SubscriptionStatus.Canceled => "Canceled",
            _ => string.Empty
        };
    }

    private static string FormatPlan(string logicalName)
    {
        return logicalName switch
        {
            "quarterly_v1" => "Quarterly",
            "yearly_v1" => "Yearly",
            _ => logicalName
        };
    }

    /// <summary>"Ends on &lt;date&gt;" once canceled; "Renews &lt;date&gt;" otherwise.</summary>
    private static string FormatRenewal(SubscriptionStatus status, DateTimeOffset periodEnd)
    {
        // MinValue marks an unknown period end; it yields an empty label, which the view
        // collapses.
        if (periodEnd == DateTimeOffset.MinValue)
        {
            return string.Empty;
        }

        var date = FormatDate(periodEnd);
        return status == SubscriptionStatus.Canceled ? $"Ends on {date}" : $"Renews {date}";
    }

    /// <summary>dd.MM.yyyy in the local zone.</summary>
    private static string FormatDate(DateTimeOffset value)
    {
        // Fixed pattern with invariant culture gives dd.MM.yyyy in every locale; the day itself is
        // taken in the local zone, so an end at 23:30 UTC can read as the next day east of UTC.
        return value.LocalDateTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }
}
