/*
 * Mirrors a SoftWarnBannerViewModel onto the banner's text blocks and Manage button. Assigning
 * ViewModel moves the PropertyChanged subscription from the old view model to the new one and
 * re-renders. Any later view model change re-renders on the UI thread. Reflect collapses the
 * control when there is no view model or it reports not visible. Otherwise it copies the body
 * text, deadline text and Manage command availability.
 */
using System.Diagnostics.CodeAnalysis;
using GardaBex.Billing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace GardaBex.UI.Lock;

/// <summary>
/// Dismissable banner that shows the soft-warn view model's body and
/// deadline text with manage and dismiss actions. It is collapsed while
/// there is no view model or the view model is not visible.
/// </summary>
public sealed partial class SoftWarnBanner : global::Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Registering OnViewModelChanged here keeps the subscription and rendering in step with every
    /// assignment, including setting null.
    /// </summary>
    public static readonly global::Microsoft.UI.Xaml.DependencyProperty ViewModelProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "ViewModel",
            typeof(global::GardaBex.UI.Lock.SoftWarnBannerViewModel),
            typeof(global::GardaBex.UI.Lock.SoftWarnBanner),
            new global::Microsoft.UI.Xaml.PropertyMetadata(
                default(global::GardaBex.UI.Lock.SoftWarnBannerViewModel?),
                OnViewModelChanged));

    public global::GardaBex.UI.Lock.SoftWarnBannerViewModel? ViewModel
    {
        get => (global::GardaBex.UI.Lock.SoftWarnBannerViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public SoftWarnBanner()
    {
        // Must run before Reflect, which writes to the named elements that InitializeComponent
        // creates.
        InitializeComponent();

        // No view model is set yet, so this first call collapses the banner.
        Reflect();
    }

    private static void OnViewModelChanged(
        global::Microsoft.UI.Xaml.DependencyObject d,
        global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
    {
        var control = (global::GardaBex.UI.Lock.SoftWarnBanner)d;

        if (e.OldValue is global::GardaBex.UI.Lock.SoftWarnBannerViewModel oldVm)
        {
            // Unsubscribing stops a replaced view model from still re-rendering this control.
            oldVm.PropertyChanged -= control.OnViewModelPropertyChanged;
        }

        if (e.NewValue is global::GardaBex.UI.Lock.SoftWarnBannerViewModel newVm)
        {
            newVm.PropertyChanged += control.OnViewModelPropertyChanged;
        }

        control.Reflect();
    }

    private void OnViewModelPropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        // XAML elements may only be touched on their UI thread, so changes raised elsewhere are
        // posted to the dispatcher queue.
        if (DispatcherQueue.HasThreadAccess)
        {
            Reflect();
        }
        else
        {
            DispatcherQueue.TryEnqueue(Reflect);
        }
    }

    private void Reflect()
    {
        var vm = ViewModel;
        if (vm is null || !vm.IsVisible)
        {
            Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }

        Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
        BodyTextBlock.Text = vm.BodyText;
        DeadlineTextBlock.Text = vm.DeadlineText;
        // Button state is refreshed only when Reflect runs.
        ManageButton.IsEnabled = vm.ManageCommand.CanExecute(null);
    }

    private void OnManageClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var vm = ViewModel;
        // The `== true` comparison treats a null view model as false, so nothing runs.
        if (vm?.ManageCommand.CanExecute(null) == true)
        {
            ViewModel!.ManageCommand.Execute(null);
        }
    }

    private void OnDismissClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm?.DismissCommand.CanExecute(null) == true)
        {
            ViewModel!.DismissCommand.Execute(null);
        }
    }
}
