using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardaBex.Billing;
using GardaBex.Core.Entitlement;
using Serilog;

namespace GardaBex.UI.Lock;

/// <summary>
/// State of the payment grace-window banner. Visible while the entitlement is
/// <see cref="EntitlementState.SoftWarn"/>: the body names the payment problem, the deadline
/// line says until when access is kept. Manage opens the hosted billing portal through
/// <see cref="IBillingService.OpenPortalAsync"/>; Dismiss hides the banner for the current
/// warning, and a later, different warning shows it again.
/// </summary>
/// <remarks>
/// Properties may change on the thread that raised <see cref="IEntitlementService.Changed"/>;
/// <see cref="SoftWarnBanner"/> marshals to the UI thread itself.
/// </remarks>
public sealed partial class SoftWarnBannerViewModel : ObservableObject
{
    private readonly IEntitlementService _entitlementService;
    private readonly IBillingService _billingService;
    private readonly ILogger _logger;

    /// <summary>The warning the user dismissed; records compare by value, so an equal state stays hidden.</summary>
    private EntitlementState.SoftWarn? _dismissed;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _bodyText = string.Empty;

    [ObservableProperty]
    private string _deadlineText = string.Empty;

    public SoftWarnBannerViewModel(IEntitlementService entitlementService, IBillingService billingService, ILogger logger)
    {
        _entitlementService = entitlementService;
        _billingService = billingService;
        _logger = logger.ForContext<SoftWarnBannerViewModel>();
        _entitlementService.Changed += (_, _) => Reflect();
        Reflect();
    }

    /// <summary>
    /// Opens the billing portal in the browser. Failures (no signed-in user, Worker
    /// unreachable) are logged; the banner stays as it is.
    /// </summary>
    [RelayCommand]
    private async Task ManageAsync()
    {
        try
        {
            await _billingService.OpenPortalAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Soft-warn banner: opening the billing portal failed.");
        }
    }

    [RelayCommand]
    private void Dismiss()
    {
        _dismissed = _entitlementService.Current as EntitlementState.SoftWarn;
        IsVisible = false;
    }

    private void Reflect()
    {
        if (_entitlementService.Current is not EntitlementState.SoftWarn softWarn || softWarn == _dismissed)
        {
            IsVisible = false;
            return;
        }

        BodyText = softWarn.Status switch
        {
            SubscriptionStatus.PastDue => "Your last subscription payment failed.",
            SubscriptionStatus.Paused => "Your subscription is paused.",
            _ => "Your subscription has not been renewed.",
        };
        // dd.MM.yyyy in the local zone, as on the subscription panel.
        DeadlineText = $"Update payment by {softWarn.Deadline.LocalDateTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} to keep access.";
        IsVisible = true;
    }
}
