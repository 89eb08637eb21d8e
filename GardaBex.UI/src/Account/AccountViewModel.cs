using GardaBex.Core.Entitlement;
using GardaBex.Identity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;

namespace GardaBex.UI.Account;

/// <summary>
/// View-model behind the account panel. Reflects the identity state machine (signed in or
/// out, and the signed-in e-mail) and drives sign-in, sign-out, upgrade and refresh.
/// </summary>
public sealed partial class AccountViewModel : ObservableObject, IDisposable
{
    private readonly IdentityService _identityService;
    private readonly IdentityStateMachine _stateMachine;
    private readonly RefreshScheduler? _refreshScheduler;
    private readonly IBrowserLauncher? _browser;
    private readonly IEntitlementService? _entitlement;
    private readonly string _upgradeUrl;
    private readonly DispatcherQueue _dispatcher;

    // A generous sign-in deadline: the user has to find, approve, and return from a browser.
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(3);
    private bool _disposed;

    /// <summary>
    /// Wires a view-model to the identity state machine. <paramref name="refreshScheduler"/>,
    /// <paramref name="browser"/>, and <paramref name="upgradeUrl"/> are optional — the refresh
    /// and upgrade controls stay hidden when there is nothing behind them. <paramref name="entitlement"/>
    /// is consulted live for "Upgrade to Full", which shows only while the entitlement is not full.
    /// </summary>
    public AccountViewModel(
        IdentityService identityService,
        IdentityStateMachine stateMachine,
        RefreshScheduler? refreshScheduler = null,
        IBrowserLauncher? browser = null,
        string? upgradeUrl = null,
        IEntitlementService? entitlement = null)
    {
        _identityService = identityService;
        _stateMachine = stateMachine;
        _refreshScheduler = refreshScheduler;
        _browser = browser;
        _entitlement = entitlement;
        // A blank or whitespace-only URL falls back to the default, so Upgrade always has a
        // non-empty target.
        _upgradeUrl = string.IsNullOrWhiteSpace(upgradeUrl) ? "https://vendor.example" : upgradeUrl;

        // The machine may raise StateChanged on any thread — never assume it is the UI thread.
        _dispatcher = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("AccountViewModel must be constructed on a UI thread with a DispatcherQueue available.");

        _stateMachine.StateChanged += OnStateChanged;
        if (_entitlement is not null)
        {
            _entitlement.Changed += OnEntitlementChanged;
        }

        // Seeds the properties from the current state, since StateChanged only reports later
        // transitions.
        ReflectStateMachine();
    }

    [ObservableProperty]
    private bool _isSignedIn;
    [ObservableProperty]
    private string _email = string.Empty;
    [ObservableProperty]
    private string _status = string.Empty;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool _isBusy;

    /// <summary>
    /// "Upgrade to Full" — hidden when there is no browser to launch from, or the
    /// entitlement is already the full tier.
    /// </summary>
    public bool CanUpgrade => _browser is not null && !IsFullTier;

    /// <summary>
    /// Current value rather than a stored property: the entitlement service is read live.
    /// Without an entitlement service this counts as full, so the upgrade row stays hidden.
    /// </summary>
    private bool IsFullTier => _entitlement is null || _entitlement.Capabilities == Capabilities.Full;

    /// <summary>"Refresh" — hidden without a refresh scheduler behind it.</summary>
    public bool CanRefresh => _refreshScheduler is not null;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        // Cleared first so a message from an earlier attempt does not linger over a new one.
        Status = string.Empty;
        // Setting IsBusy disables sign-in, sign-out and refresh together until the finally block
        // clears it, so a second click cannot start an overlapping request.
        IsBusy = true;
        try
        {
            await _identityService.SignInAsync(SignInTimeout);
        }
        catch (SignInCancelledException)
        {
            Status = "Sign-in was cancelled.";
        }
        catch (SignInFailedException ex)
        {
            Status = ex.Message;
        }
        catch (InvalidOperationException ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSignOut))]
    private void SignOut()
    {
        Status = string.Empty;
        _identityService.SignOut();
    }

    [RelayCommand(CanExecute = nameof(CanUpgrade))]
    private void Upgrade()
    {
        _browser?.Launch(_upgradeUrl);
    }

    [RelayCommand(CanExecute = nameof(CanInvokeRefresh))]
    private async Task RefreshAsync()
    {
        // The command's CanExecute already requires a scheduler; this guard covers a direct
        // Execute call.
        if (_refreshScheduler is null)
        {
            return;
        }

        Status = string.Empty;
        IsBusy = true;
        try
        {
            await _refreshScheduler.ForceRefreshAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanSignIn() => !IsSignedIn && !IsBusy;

    private bool CanSignOut() => IsSignedIn && !IsBusy;

    private bool CanInvokeRefresh() => CanRefresh && !IsBusy;

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Marshals to the UI thread captured at construction; the observable setters and
        // NotifyCanExecuteChanged must not run on the machine's thread.
        _dispatcher.TryEnqueue(ReflectStateMachine);
    }

    private void OnEntitlementChanged(object? sender, EventArgs e)
    {
        // CanUpgrade is computed, so nothing raises its change on its own; both the property and
        // the command are poked after the entitlement moves.
        _dispatcher.TryEnqueue(() =>
        {
            OnPropertyChanged(nameof(CanUpgrade));
            UpgradeCommand.NotifyCanExecuteChanged();
        });
    }

    private void ReflectStateMachine()
    {
        if (_stateMachine.Current is IdentityState.SignedIn signedIn)
        {
            Email = signedIn.Claims.Email;
            IsSignedIn = true;
        }
        else
        {
            Email = string.Empty;
            IsSignedIn = false;
        }

        // IsSignedIn has no NotifyCanExecuteChangedFor, so the sign-in and sign-out buttons are
        // refreshed here after each state change.
        SignInCommand.NotifyCanExecuteChanged();
        SignOutCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Releases the event subscriptions on the state machine and the entitlement service.
    /// </summary>
    public void Dispose()
    {
        // Repeat calls are no-ops, so the handlers are never removed twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _stateMachine.StateChanged -= OnStateChanged;
        if (_entitlement is not null)
        {
            _entitlement.Changed -= OnEntitlementChanged;
        }
    }
}
