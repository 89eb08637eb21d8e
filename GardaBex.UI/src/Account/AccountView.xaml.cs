/*
 * Hosts the account panel: two dependency properties take an account view-model and a subscription
 * view-model, and every change to either, or any property change raised by the account view-model,
 * funnels into ReflectViewModel. ReflectViewModel pushes the current state into the named controls
 * by hand: visibility, e-mail, status text and button enablement. The account view-model's
 * PropertyChanged subscription is moved from the old instance to the new one whenever the property
 * is replaced. The subscription view-model is handed straight to the embedded subscription
 * control. Click handlers re-check each command's CanExecute before running it.
 */
#pragma warning disable CS0105 // Using directive appeared previously in this compilation unit

#nullable enable
#pragma warning disable CS0169
#pragma warning disable CS0414
#pragma warning disable CS0649

namespace GardaBex.UI.Account
{
    public sealed partial class AccountView : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// Registered with OnViewModelChanged as its callback, so every assignment moves the
        /// PropertyChanged subscription and redraws the panel.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ViewModelProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register("ViewModel", typeof(global::GardaBex.UI.Account.AccountViewModel), typeof(global::GardaBex.UI.Account.AccountView), new global::Microsoft.UI.Xaml.PropertyMetadata(default(global::GardaBex.UI.Account.AccountViewModel), global::GardaBex.UI.Account.AccountView.OnViewModelChanged));

        /// <summary>
        /// The change callback forwards the value to the embedded control and redraws, because
        /// whether the subscription area shows depends on this value being non-null.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty SubscriptionViewModelProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register("SubscriptionViewModel", typeof(global::GardaBex.UI.Account.SubscriptionViewModel), typeof(global::GardaBex.UI.Account.AccountView), new global::Microsoft.UI.Xaml.PropertyMetadata(default(global::GardaBex.UI.Account.SubscriptionViewModel), global::GardaBex.UI.Account.AccountView.OnSubscriptionViewModelChanged));

        public global::GardaBex.UI.Account.AccountViewModel ViewModel
        {
            get
            {
                return (global::GardaBex.UI.Account.AccountViewModel)this.GetValue(global::GardaBex.UI.Account.AccountView.ViewModelProperty);
            }
            set
            {
                this.SetValue(global::GardaBex.UI.Account.AccountView.ViewModelProperty, value);
            }
        }

        /// <summary>Forwards straight to the embedded subscription controls (its own region, its own view-model).</summary>
        public global::GardaBex.UI.Account.SubscriptionViewModel SubscriptionViewModel
        {
            get
            {
                return (global::GardaBex.UI.Account.SubscriptionViewModel)this.GetValue(global::GardaBex.UI.Account.AccountView.SubscriptionViewModelProperty);
            }
            set
            {
                this.SetValue(global::GardaBex.UI.Account.AccountView.SubscriptionViewModelProperty, value);
            }
        }

        private static void OnSubscriptionViewModelChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            var view = (global::GardaBex.UI.Account.AccountView)d;
            // The "as" cast passes null through when the property is cleared, which leaves the
            // embedded control without a view-model.
            view.SubscriptionViewControl.ViewModel = e.NewValue as global::GardaBex.UI.Account.SubscriptionViewModel;
            // Needed even though the account view-model did not change: a signed-in user with no
            // subscription view-model keeps the divider and subscription control collapsed.
            view.ReflectViewModel();
        }

        public AccountView()
        {
            this.InitializeComponent();
            // ViewModel still holds its default null here, so the panel starts in the unconfigured
            // layout until a view-model is assigned.
            this.ReflectViewModel();
        }

        private static void OnViewModelChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            var view = (global::GardaBex.UI.Account.AccountView)d;
            // Unhooking the old instance stops a replaced view-model from driving this view after
            // the swap.
            if (e.OldValue is global::GardaBex.UI.Account.AccountViewModel oldVm)
            {
                oldVm.PropertyChanged -= view.OnViewModelPropertyChanged;
            }

            if (e.NewValue is global::GardaBex.UI.Account.AccountViewModel newVm)
            {
                newVm.PropertyChanged += view.OnViewModelPropertyChanged;
            }

            view.ReflectViewModel();
        }

        /// <summary>
        /// Any property name triggers a full redraw. Events raised off the UI thread are queued to
        /// this control's dispatcher, because XAML elements may only be touched on their own
        /// thread.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.DispatcherQueue.HasThreadAccess)
            {
                this.ReflectViewModel();
            }
            else
            {
                // The boolean result of TryEnqueue is not checked, so a refused enqueue skips that
                // redraw.
                this.DispatcherQueue.TryEnqueue(this.ReflectViewModel);
            }
        }

        private void ReflectViewModel()
        {
            // Without a view-model only the unconfigured text shows, and both sign-in buttons are
            // disabled, so the click handlers' guards also find nothing to run.
            if (this.ViewModel is null)
            {
                this.UnconfiguredText.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
                this.SignedOutPanel.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                this.SignedInPanel.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                this.StatusText.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                this.SubscriptionDivider.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                this.SubscriptionViewControl.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                this.SignInButton.IsEnabled = false;
                this.SignOutButton.IsEnabled = false;
                this.UpgradeButton.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                this.RefreshButton.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                return;
            }

            this.UnconfiguredText.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            // The two panels are exclusive: IsSignedIn true shows SignedInPanel and collapses
            // SignedOutPanel, false does the reverse.
            this.SignedOutPanel.Visibility = this.ViewModel.IsSignedIn ? global::Microsoft.UI.Xaml.Visibility.Collapsed : global::Microsoft.UI.Xaml.Visibility.Visible;
            this.SignedInPanel.Visibility = this.ViewModel.IsSignedIn ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            this.EmailText.Text = this.ViewModel.Email;

            // Both conditions must hold. For example, IsSignedIn true with SubscriptionViewModel
            // null gives false and hides the divider and control.
            var subscriptionVisible = this.ViewModel.IsSignedIn && this.SubscriptionViewModel is not null;
            this.SubscriptionDivider.Visibility = subscriptionVisible ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            this.SubscriptionViewControl.Visibility = subscriptionVisible ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;

            // Status is null or empty collapses the line; the old text stays in StatusText.Text
            // but is not visible.
            if (string.IsNullOrEmpty(this.ViewModel.Status))
            {
                this.StatusText.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            else
            {
                this.StatusText.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
                this.StatusText.Text = this.ViewModel.Status;
            }

            // Command CanExecute isn't observable, so reflect buttons by hand.
            this.SignInButton.IsEnabled = this.ViewModel.SignInCommand.CanExecute(null);
            this.SignOutButton.IsEnabled = this.ViewModel.SignOutCommand.CanExecute(null);

            // Upgrade and Refresh are shown or hidden by the view-model's capability flags. Only
            // Refresh also has its IsEnabled tied to its command, so it greys out while a refresh
            // or sign-in is busy.
            this.UpgradeButton.Visibility = this.ViewModel.CanUpgrade ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            this.RefreshButton.Visibility = this.ViewModel.CanRefresh ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            this.RefreshButton.IsEnabled = this.ViewModel.RefreshCommand.CanExecute(null);
        }

        private void OnUpgradeClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The button state reflects only the last redraw, so CanExecute is asked again at
            // click time. A null ViewModel makes the "?." chain yield null, which is not true, so
            // nothing runs.
            if (this.ViewModel?.UpgradeCommand.CanExecute(null) == true)
            {
                this.ViewModel.UpgradeCommand.Execute(null);
            }
        }

        private void OnRefreshClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same guard as upgrade: a click queued before the busy state was redrawn cannot start
            // a second refresh.
            if (this.ViewModel?.RefreshCommand.CanExecute(null) == true)
            {
                this.ViewModel.RefreshCommand.Execute(null);
            }
        }

        private void OnSignInClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Sign-in is asynchronous inside the command; the view only triggers it and relies on
            // property changes to redraw as busy and sign-in state move.
            if (this.ViewModel?.SignInCommand.CanExecute(null) == true)
            {
                this.ViewModel.SignInCommand.Execute(null);
            }
        }

        private void OnSignOutClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The guard rejects the click unless the view-model currently reports signed in and
            // not busy through SignOutCommand.
            if (this.ViewModel?.SignOutCommand.CanExecute(null) == true)
            {
                this.ViewModel.SignOutCommand.Execute(null);
            }
        }
    }
}

#pragma warning restore CS0105 // Using directive appeared previously in this compilation unit
#pragma warning restore CS0169
#pragma warning restore CS0414
#pragma warning restore CS0649
#nullable restore
