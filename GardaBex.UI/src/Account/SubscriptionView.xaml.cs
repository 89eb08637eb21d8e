using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.ComponentModel;

namespace GardaBex.UI.Account;

/// <summary>
/// Compact subscription panel screen, reflecting a
/// <see cref="SubscriptionViewModel"/>. It renders the current plan and
/// status, a red warning line in the soft-warn window, and a Manage button gated by
/// <c>CanManage</c> (disabled outside the entitled
/// states).
///
/// The panel holds no bindings, so it re-reflects the view model on its
/// <see cref="INotifyPropertyChanged.PropertyChanged"/>. The view model marshals its
/// own handlers onto the UI thread, but the view keeps its own marshal so it is safe
/// to drive from any thread.
/// </summary>
public sealed partial class SubscriptionView : UserControl
{
    /// <summary>
    /// Registered with a change callback so assigning a new view model moves the PropertyChanged
    /// subscription and re-reflects at once; a plain CLR property would leave the panel stale.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(SubscriptionViewModel), typeof(SubscriptionView), new PropertyMetadata(null, OnViewModelChanged));

    public SubscriptionViewModel? ViewModel
    {
        get => (SubscriptionViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public SubscriptionView()
    {
        InitializeComponent();
        // Runs before any ViewModel is assigned, so the panel starts collapsed rather than showing
        // empty labels.
        Reflect();
    }

    private static void OnViewModelChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var view = (SubscriptionView)dependencyObject;
        // Unhook the old model first, or a replaced view model would keep driving this view and
        // keep it alive through its event.
        if (args.OldValue is SubscriptionViewModel oldModel)
        {
            oldModel.PropertyChanged -= view.OnViewModelPropertyChanged;
        }

        if (args.NewValue is SubscriptionViewModel newModel)
        {
            newModel.PropertyChanged += view.OnViewModelPropertyChanged;
        }

        view.Reflect();
    }

    // The view model raises PropertyChanged on the UI thread already; marshal anyway
    // so the handler is safe regardless of the raising thread.
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reflect touches UI elements, which throw off the UI thread; run inline when already on
        // it so updates stay synchronous.
        if (DispatcherQueue.HasThreadAccess)
        {
            this.Reflect();
        }
        else
        {
            _ = DispatcherQueue.TryEnqueue(this.Reflect);
        }
    }

    private void Reflect()
    {
        // Visibility of the whole control hangs on IsVisible alone; HasSubscription only collapses
        // the inner panel, so an entitled user without a claim still sees the StatusText line.
        if (ViewModel == null || !ViewModel.IsVisible)
        {
            // Not entitled (None, or the bootstrap window before any claim is
            // loaded): the whole panel collapses.
            this.Visibility = Visibility.Collapsed;
            return;
        }

        this.Visibility = Visibility.Visible;
        this.ActiveSubscriptionPanel.Visibility = ViewModel.HasSubscription ? Visibility.Visible : Visibility.Collapsed;
        this.StatusLabelText.Text = ViewModel.StatusLabel;
        this.PlanLabelText.Text = ViewModel.PlanLabel;
        this.RenewalLabelText.Text = ViewModel.RenewalLabel;
        this.RenewalLabelText.Visibility = string.IsNullOrEmpty(ViewModel.RenewalLabel) ? Visibility.Collapsed : Visibility.Visible;
        this.WarningLineText.Visibility = ViewModel.HasWarningLine ? Visibility.Visible : Visibility.Collapsed;
        this.WarningLineText.Text = ViewModel.WarningLine;
        this.ManageButton.Visibility = ViewModel.CanManage ? Visibility.Visible : Visibility.Collapsed;
        // Enabled state comes from CanExecute rather than CanManage, so the button also greys out
        // while IsBusy is true during a portal call.
        this.ManageButton.IsEnabled = ViewModel.ManageCommand.CanExecute(null);

        if (string.IsNullOrEmpty(ViewModel.Status))
        {
            this.StatusText.Visibility = Visibility.Collapsed;
        }
        else
        {
            this.StatusText.Visibility = Visibility.Visible;
            this.StatusText.Text = ViewModel.Status;
        }
    }

    private void OnManageClick(object sender, RoutedEventArgs e)
    {
        // Re-checked at click time because a click can land between a busy change and the next
        // Reflect.
        if (ViewModel?.ManageCommand.CanExecute(null) == true)
        {
            ViewModel.ManageCommand.Execute(null);
        }
    }
}
