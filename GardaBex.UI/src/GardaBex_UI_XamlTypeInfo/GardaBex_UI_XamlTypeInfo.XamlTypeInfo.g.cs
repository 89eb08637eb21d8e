#pragma warning disable RS0041

namespace GardaBex.UI.GardaBex_UI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if(_otherProviders == null)
                {
                    _otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p;
                    p = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    _otherProviders.Add(p);
                }
                return _otherProviders;
            }
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType releaseType = null;
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p in OtherProviders)
            {
                xamlType = p.GetXamlType(typeName);
                if (xamlType != null)
				{
					if (xamlType.IsConstructible)
					{
						return xamlType;
					}
					else
					{
						releaseType = xamlType;
					}
				}
            }
            return releaseType;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType releaseType = null;
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p in OtherProviders)
            {
                xamlType = p.GetXamlType(type);
                if (xamlType != null)
				{
					if (xamlType.IsConstructible)
					{
						return xamlType;
					}
					else
					{
						releaseType = xamlType;
					}
				}
            }
            return releaseType;
        }

        private object get_0_AccountView_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Account.AccountView)instance).ViewModel;
        }

        private void set_0_AccountView_ViewModel(object instance, object Value)
        {
            ((global::GardaBex.UI.Account.AccountView)instance).ViewModel = (global::GardaBex.UI.Account.AccountViewModel)Value;
        }

        private object get_1_AccountView_SubscriptionViewModel(object instance)
        {
            return ((global::GardaBex.UI.Account.AccountView)instance).SubscriptionViewModel;
        }

        private void set_1_AccountView_SubscriptionViewModel(object instance, object Value)
        {
            ((global::GardaBex.UI.Account.AccountView)instance).SubscriptionViewModel = (global::GardaBex.UI.Account.SubscriptionViewModel)Value;
        }

        private object get_2_AccountDialog_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Account.AccountDialog)instance).ViewModel;
        }

        private void set_2_AccountDialog_ViewModel(object instance, object Value)
        {
            ((global::GardaBex.UI.Account.AccountDialog)instance).ViewModel = (global::GardaBex.UI.Account.AccountViewModel)Value;
        }

        private object get_3_AccountDialog_SubscriptionViewModel(object instance)
        {
            return ((global::GardaBex.UI.Account.AccountDialog)instance).SubscriptionViewModel;
        }

        private void set_3_AccountDialog_SubscriptionViewModel(object instance, object Value)
        {
            ((global::GardaBex.UI.Account.AccountDialog)instance).SubscriptionViewModel = (global::GardaBex.UI.Account.SubscriptionViewModel)Value;
        }

        private object get_4_SubscriptionView_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Account.SubscriptionView)instance).ViewModel;
        }

        private void set_4_SubscriptionView_ViewModel(object instance, object Value)
        {
            ((global::GardaBex.UI.Account.SubscriptionView)instance).ViewModel = (global::GardaBex.UI.Account.SubscriptionViewModel)Value;
        }

        private object get_5_SoftWarnBanner_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Lock.SoftWarnBanner)instance).ViewModel;
        }

        private void set_5_SoftWarnBanner_ViewModel(object instance, object Value)
        {
            ((global::GardaBex.UI.Lock.SoftWarnBanner)instance).ViewModel = (global::GardaBex.UI.Lock.SoftWarnBannerViewModel)Value;
        }

        private object get_6_InfoBar_Content(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content;
        }

        private void set_6_InfoBar_Content(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content = Value;
        }

        private object get_7_InfoBar_IsOpen(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen;
        }

        private void set_7_InfoBar_IsOpen(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen = (bool)Value;
        }

        private object get_8_InfoBar_IsClosable(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable;
        }

        private void set_8_InfoBar_IsClosable(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable = (bool)Value;
        }

        private object get_9_InfoBar_ActionButton(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton;
        }

        private void set_9_InfoBar_ActionButton(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)Value;
        }

        private object get_10_InfoBar_CloseButtonCommand(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand;
        }

        private void set_10_InfoBar_CloseButtonCommand(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_11_InfoBar_CloseButtonCommandParameter(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter;
        }

        private void set_11_InfoBar_CloseButtonCommandParameter(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter = (object)Value;
        }

        private object get_12_InfoBar_CloseButtonStyle(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle;
        }

        private void set_12_InfoBar_CloseButtonStyle(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }

        private object get_13_InfoBar_ContentTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate;
        }

        private void set_13_InfoBar_ContentTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        private object get_14_InfoBar_IconSource(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource;
        }

        private void set_14_InfoBar_IconSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }

        private object get_15_InfoBar_IsIconVisible(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible;
        }

        private void set_15_InfoBar_IsIconVisible(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible = (bool)Value;
        }

        private object get_16_InfoBar_Message(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message;
        }

        private void set_16_InfoBar_Message(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message = (string)Value;
        }

        private object get_17_InfoBar_Severity(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity;
        }

        private void set_17_InfoBar_Severity(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)Value;
        }

        private object get_18_InfoBar_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).TemplateSettings;
        }

        private object get_19_InfoBar_Title(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title;
        }

        private void set_19_InfoBar_Title(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title = (string)Value;
        }

        private object get_20_QuotaMeter_Label(object instance)
        {
            return ((global::GardaBex.UI.Controls.QuotaMeter)instance).Label;
        }

        private void set_20_QuotaMeter_Label(object instance, object Value)
        {
            ((global::GardaBex.UI.Controls.QuotaMeter)instance).Label = (string)Value;
        }

        private object get_21_QuotaMeter_Percent(object instance)
        {
            return ((global::GardaBex.UI.Controls.QuotaMeter)instance).Percent;
        }

        private void set_21_QuotaMeter_Percent(object instance, object Value)
        {
            ((global::GardaBex.UI.Controls.QuotaMeter)instance).Percent = (double)Value;
        }

        private object get_22_QuotaMeter_Subtitle(object instance)
        {
            return ((global::GardaBex.UI.Controls.QuotaMeter)instance).Subtitle;
        }

        private void set_22_QuotaMeter_Subtitle(object instance, object Value)
        {
            ((global::GardaBex.UI.Controls.QuotaMeter)instance).Subtitle = (string)Value;
        }

        private object get_23_QuotaMeter_TrailingText(object instance)
        {
            return ((global::GardaBex.UI.Controls.QuotaMeter)instance).TrailingText;
        }

        private void set_23_QuotaMeter_TrailingText(object instance, object Value)
        {
            ((global::GardaBex.UI.Controls.QuotaMeter)instance).TrailingText = (string)Value;
        }

        private object get_24_QuotaMeter_WarningPercent(object instance)
        {
            return ((global::GardaBex.UI.Controls.QuotaMeter)instance).WarningPercent;
        }

        private void set_24_QuotaMeter_WarningPercent(object instance, object Value)
        {
            ((global::GardaBex.UI.Controls.QuotaMeter)instance).WarningPercent = (double)Value;
        }

        private object get_25_QuotaMeter_CriticalPercent(object instance)
        {
            return ((global::GardaBex.UI.Controls.QuotaMeter)instance).CriticalPercent;
        }

        private void set_25_QuotaMeter_CriticalPercent(object instance, object Value)
        {
            ((global::GardaBex.UI.Controls.QuotaMeter)instance).CriticalPercent = (double)Value;
        }

        private object get_26_QuotaMeter_IsStale(object instance)
        {
            return ((global::GardaBex.UI.Controls.QuotaMeter)instance).IsStale;
        }

        private void set_26_QuotaMeter_IsStale(object instance, object Value)
        {
            ((global::GardaBex.UI.Controls.QuotaMeter)instance).IsStale = (bool)Value;
        }

        private object get_27_QuotaMeter_IsLoading(object instance)
        {
            return ((global::GardaBex.UI.Controls.QuotaMeter)instance).IsLoading;
        }

        private void set_27_QuotaMeter_IsLoading(object instance, object Value)
        {
            ((global::GardaBex.UI.Controls.QuotaMeter)instance).IsLoading = (bool)Value;
        }

        private object get_28_QuotaMeter_LastCheck(object instance)
        {
            return ((global::GardaBex.UI.Controls.QuotaMeter)instance).LastCheck;
        }

        private void set_28_QuotaMeter_LastCheck(object instance, object Value)
        {
            ((global::GardaBex.UI.Controls.QuotaMeter)instance).LastCheck = (string)Value;
        }

        private object get_29_BoardSurface_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Board.BoardSurface)instance).ViewModel;
        }

        private object get_30_ChangeWorkingDirectoryDialog_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Board.ChangeWorkingDirectoryDialog)instance).ViewModel;
        }

        private object get_31_ChangeWorkingDirectoryDialog_SelectedPath(object instance)
        {
            return ((global::GardaBex.UI.Board.ChangeWorkingDirectoryDialog)instance).SelectedPath;
        }

        private object get_32_CreateWorktreeDialog_BranchName(object instance)
        {
            return ((global::GardaBex.UI.Board.CreateWorktreeDialog)instance).BranchName;
        }

        private object get_33_CreateWorktreeDialog_NewPath(object instance)
        {
            return ((global::GardaBex.UI.Board.CreateWorktreeDialog)instance).NewPath;
        }

        private object get_34_NumberBox_Minimum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Minimum;
        }

        private void set_34_NumberBox_Minimum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Minimum = (double)Value;
        }

        private object get_35_NumberBox_Maximum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Maximum;
        }

        private void set_35_NumberBox_Maximum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Maximum = (double)Value;
        }

        private object get_36_NumberBox_SmallChange(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SmallChange;
        }

        private void set_36_NumberBox_SmallChange(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SmallChange = (double)Value;
        }

        private object get_37_NumberBox_SpinButtonPlacementMode(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SpinButtonPlacementMode;
        }

        private void set_37_NumberBox_SpinButtonPlacementMode(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SpinButtonPlacementMode = (global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode)Value;
        }

        private object get_38_NumberBox_AcceptsExpression(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).AcceptsExpression;
        }

        private void set_38_NumberBox_AcceptsExpression(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).AcceptsExpression = (bool)Value;
        }

        private object get_39_NumberBox_Description(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Description;
        }

        private void set_39_NumberBox_Description(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Description = (object)Value;
        }

        private object get_40_NumberBox_Header(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Header;
        }

        private void set_40_NumberBox_Header(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Header = (object)Value;
        }

        private object get_41_NumberBox_HeaderTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).HeaderTemplate;
        }

        private void set_41_NumberBox_HeaderTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        private object get_42_NumberBox_IsWrapEnabled(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).IsWrapEnabled;
        }

        private void set_42_NumberBox_IsWrapEnabled(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).IsWrapEnabled = (bool)Value;
        }

        private object get_43_NumberBox_LargeChange(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).LargeChange;
        }

        private void set_43_NumberBox_LargeChange(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).LargeChange = (double)Value;
        }

        private object get_44_NumberBox_NumberFormatter(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).NumberFormatter;
        }

        private void set_44_NumberBox_NumberFormatter(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).NumberFormatter = (global::Windows.Globalization.NumberFormatting.INumberFormatter2)Value;
        }

        private object get_45_NumberBox_PlaceholderText(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).PlaceholderText;
        }

        private void set_45_NumberBox_PlaceholderText(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).PlaceholderText = (string)Value;
        }

        private object get_46_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).PreventKeyboardDisplayOnProgrammaticFocus;
        }

        private void set_46_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).PreventKeyboardDisplayOnProgrammaticFocus = (bool)Value;
        }

        private object get_47_NumberBox_SelectionFlyout(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SelectionFlyout;
        }

        private void set_47_NumberBox_SelectionFlyout(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SelectionFlyout = (global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)Value;
        }

        private object get_48_NumberBox_SelectionHighlightColor(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SelectionHighlightColor;
        }

        private void set_48_NumberBox_SelectionHighlightColor(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).SelectionHighlightColor = (global::Microsoft.UI.Xaml.Media.SolidColorBrush)Value;
        }

        private object get_49_NumberBox_Text(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Text;
        }

        private void set_49_NumberBox_Text(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Text = (string)Value;
        }

        private object get_50_NumberBox_TextReadingOrder(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).TextReadingOrder;
        }

        private void set_50_NumberBox_TextReadingOrder(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).TextReadingOrder = (global::Microsoft.UI.Xaml.TextReadingOrder)Value;
        }

        private object get_51_NumberBox_ValidationMode(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).ValidationMode;
        }

        private void set_51_NumberBox_ValidationMode(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).ValidationMode = (global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode)Value;
        }

        private object get_52_NumberBox_Value(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Value;
        }

        private void set_52_NumberBox_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)instance).Value = (double)Value;
        }

        private object get_53_RadioButtons_Items(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).Items;
        }

        private object get_54_RadioButtons_MaxColumns(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).MaxColumns;
        }

        private void set_54_RadioButtons_MaxColumns(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).MaxColumns = (int)Value;
        }

        private object get_55_RadioButtons_Header(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).Header;
        }

        private void set_55_RadioButtons_Header(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).Header = (object)Value;
        }

        private object get_56_RadioButtons_HeaderTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).HeaderTemplate;
        }

        private void set_56_RadioButtons_HeaderTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        private object get_57_RadioButtons_ItemTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemTemplate;
        }

        private void set_57_RadioButtons_ItemTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemTemplate = (object)Value;
        }

        private object get_58_RadioButtons_ItemsSource(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemsSource;
        }

        private void set_58_RadioButtons_ItemsSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemsSource = (object)Value;
        }

        private object get_59_RadioButtons_SelectedIndex(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedIndex;
        }

        private void set_59_RadioButtons_SelectedIndex(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedIndex = (int)Value;
        }

        private object get_60_RadioButtons_SelectedItem(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedItem;
        }

        private void set_60_RadioButtons_SelectedItem(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedItem = (object)Value;
        }

        private object get_61_CustomizeTerminalDialog_SelectedForeground(object instance)
        {
            return ((global::GardaBex.UI.Board.CustomizeTerminalDialog)instance).SelectedForeground;
        }

        private object get_62_CustomizeTerminalDialog_SelectedBackground(object instance)
        {
            return ((global::GardaBex.UI.Board.CustomizeTerminalDialog)instance).SelectedBackground;
        }

        private object get_63_CustomizeTerminalDialog_SelectedFontFamily(object instance)
        {
            return ((global::GardaBex.UI.Board.CustomizeTerminalDialog)instance).SelectedFontFamily;
        }

        private object get_64_CustomizeTerminalDialog_SelectedFontSize(object instance)
        {
            return ((global::GardaBex.UI.Board.CustomizeTerminalDialog)instance).SelectedFontSize;
        }

        private object get_65_CustomizeTerminalDialog_SelectedLineHeight(object instance)
        {
            return ((global::GardaBex.UI.Board.CustomizeTerminalDialog)instance).SelectedLineHeight;
        }

        private object get_66_CustomizeTerminalDialog_WasResetToDefault(object instance)
        {
            return ((global::GardaBex.UI.Board.CustomizeTerminalDialog)instance).WasResetToDefault;
        }

        private object get_67_CustomizeTerminalDialog_SelectedSkinId(object instance)
        {
            return ((global::GardaBex.UI.Board.CustomizeTerminalDialog)instance).SelectedSkinId;
        }

        private object get_68_ProgressRing_IsActive(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
        }

        private void set_68_ProgressRing_IsActive(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (bool)Value;
        }

        private object get_69_ProgressRing_IsIndeterminate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
        }

        private void set_69_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (bool)Value;
        }

        private object get_70_ProgressRing_Maximum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
        }

        private void set_70_ProgressRing_Maximum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (double)Value;
        }

        private object get_71_ProgressRing_Minimum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
        }

        private void set_71_ProgressRing_Minimum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (double)Value;
        }

        private object get_72_ProgressRing_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
        }

        private object get_73_ProgressRing_Value(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
        }

        private void set_73_ProgressRing_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (double)Value;
        }

        private object get_74_NewSessionSurface_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Board.NewSessionSurface)instance).ViewModel;
        }

        private object get_75_WebView2_CanGoBack(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoBack;
        }

        private void set_75_WebView2_CanGoBack(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoBack = (bool)Value;
        }

        private object get_76_WebView2_CanGoForward(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoForward;
        }

        private void set_76_WebView2_CanGoForward(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoForward = (bool)Value;
        }

        private object get_77_WebView2_CoreWebView2(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CoreWebView2;
        }

        private object get_78_WebView2_DefaultBackgroundColor(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).DefaultBackgroundColor;
        }

        private void set_78_WebView2_DefaultBackgroundColor(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).DefaultBackgroundColor = (global::Windows.UI.Color)Value;
        }

        private object get_79_WebView2_Source(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).Source;
        }

        private void set_79_WebView2_Source(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).Source = (global::System.Uri)Value;
        }

        private object get_80_SkinCard_ActiveSkin(object instance)
        {
            return ((global::GardaBex.UI.Board.SkinCard)instance).ActiveSkin;
        }

        private object get_81_SkinCard_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Board.SkinCard)instance).ViewModel;
        }

        private object get_82_SwitchBranchDialog_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Board.SwitchBranchDialog)instance).ViewModel;
        }

        private object get_83_SwitchBranchDialog_LastFetchedDisplay(object instance)
        {
            return ((global::GardaBex.UI.Board.SwitchBranchDialog)instance).LastFetchedDisplay;
        }

        private object get_84_SwitchBranchDialog_PullTooltip(object instance)
        {
            return ((global::GardaBex.UI.Board.SwitchBranchDialog)instance).PullTooltip;
        }

        private object get_85_SwitchBranchDialog_SelectedBranchName(object instance)
        {
            return ((global::GardaBex.UI.Board.SwitchBranchDialog)instance).SelectedBranchName;
        }

        private object get_86_Expander_IsExpanded(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).IsExpanded;
        }

        private void set_86_Expander_IsExpanded(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).IsExpanded = (bool)Value;
        }

        private object get_87_Expander_Header(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).Header;
        }

        private void set_87_Expander_Header(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).Header = (object)Value;
        }

        private object get_88_Expander_ExpandDirection(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).ExpandDirection;
        }

        private void set_88_Expander_ExpandDirection(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).ExpandDirection = (global::Microsoft.UI.Xaml.Controls.ExpandDirection)Value;
        }

        private object get_89_Expander_HeaderTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).HeaderTemplate;
        }

        private void set_89_Expander_HeaderTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        private object get_90_Expander_HeaderTemplateSelector(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).HeaderTemplateSelector;
        }

        private void set_90_Expander_HeaderTemplateSelector(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.Expander)instance).HeaderTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
        }

        private object get_91_Expander_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Expander)instance).TemplateSettings;
        }

        private object get_92_WorktreeManagerDialog_ViewModel(object instance)
        {
            return ((global::GardaBex.UI.Board.WorktreeManager.WorktreeManagerDialog)instance).ViewModel;
        }

        private object get_93_TreeView_ItemsSource(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemsSource;
        }

        private void set_93_TreeView_ItemsSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemsSource = (object)Value;
        }

        private object get_94_TreeView_SelectionMode(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).SelectionMode;
        }

    }
}

#pragma warning restore RS0041
