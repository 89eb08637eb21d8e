/*
 * A content dialog whose two view model properties read and write the matching properties on its
 * inner account view control, so setting them here configures that control.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace GardaBex.UI.Account
{
public sealed partial class AccountDialog : ContentDialog
{
    public AccountDialog()
    {
        this.InitializeComponent();
    }

    public AccountViewModel? ViewModel
    {
        get => AccountViewControl.ViewModel;
        set => AccountViewControl.ViewModel = value;
    }

    public SubscriptionViewModel? SubscriptionViewModel
    {
        get => AccountViewControl.SubscriptionViewModel;
        set => AccountViewControl.SubscriptionViewModel = value;
    }
}
}
