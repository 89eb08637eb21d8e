#pragma warning disable 0436
#pragma warning disable 0437
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using XamlTypeInfo;


namespace GardaBex.UI.GardaBex_UI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            XamlMember xamlMember = null;

            switch (longMemberName)
            {
                case "GardaBex.UI.Account.AccountView.ViewModel":
                    XamlUserType userType0 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Account.AccountView");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Account.AccountViewModel");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_0_AccountView_ViewModel;
                    xamlMember.Setter = set_0_AccountView_ViewModel;
                    break;
                case "GardaBex.UI.Account.AccountView.SubscriptionViewModel":
                    XamlUserType userType1 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Account.AccountView");
                    xamlMember = new XamlMember(this, "SubscriptionViewModel", "GardaBex.UI.Account.SubscriptionViewModel");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_1_AccountView_SubscriptionViewModel;
                    xamlMember.Setter = set_1_AccountView_SubscriptionViewModel;
                    break;
                case "GardaBex.UI.Account.AccountDialog.ViewModel":
                    XamlUserType userType2 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Account.AccountDialog");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Account.AccountViewModel");
                    xamlMember.Getter = get_2_AccountDialog_ViewModel;
                    xamlMember.Setter = set_2_AccountDialog_ViewModel;
                    break;
                case "GardaBex.UI.Account.AccountDialog.SubscriptionViewModel":
                    XamlUserType userType3 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Account.AccountDialog");
                    xamlMember = new XamlMember(this, "SubscriptionViewModel", "GardaBex.UI.Account.SubscriptionViewModel");
                    xamlMember.Getter = get_3_AccountDialog_SubscriptionViewModel;
                    xamlMember.Setter = set_3_AccountDialog_SubscriptionViewModel;
                    break;
                case "GardaBex.UI.Account.SubscriptionView.ViewModel":
                    XamlUserType userType4 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Account.SubscriptionView");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Account.SubscriptionViewModel");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_4_SubscriptionView_ViewModel;
                    xamlMember.Setter = set_4_SubscriptionView_ViewModel;
                    break;
                case "GardaBex.UI.Lock.SoftWarnBanner.ViewModel":
                    XamlUserType userType5 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Lock.SoftWarnBanner");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Lock.SoftWarnBannerViewModel");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_5_SoftWarnBanner_ViewModel;
                    xamlMember.Setter = set_5_SoftWarnBanner_ViewModel;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
                    XamlUserType userType6 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_6_InfoBar_Content;
                    xamlMember.Setter = set_6_InfoBar_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
                    XamlUserType userType7 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "IsOpen", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_7_InfoBar_IsOpen;
                    xamlMember.Setter = set_7_InfoBar_IsOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
                    XamlUserType userType8 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "IsClosable", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_8_InfoBar_IsClosable;
                    xamlMember.Setter = set_8_InfoBar_IsClosable;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
                    XamlUserType userType9 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "ActionButton", "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_9_InfoBar_ActionButton;
                    xamlMember.Setter = set_9_InfoBar_ActionButton;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
                    XamlUserType userType10 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_10_InfoBar_CloseButtonCommand;
                    xamlMember.Setter = set_10_InfoBar_CloseButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
                    XamlUserType userType11 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "CloseButtonCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_11_InfoBar_CloseButtonCommandParameter;
                    xamlMember.Setter = set_11_InfoBar_CloseButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
                    XamlUserType userType12 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_12_InfoBar_CloseButtonStyle;
                    xamlMember.Setter = set_12_InfoBar_CloseButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
                    XamlUserType userType13 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "ContentTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_13_InfoBar_ContentTemplate;
                    xamlMember.Setter = set_13_InfoBar_ContentTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
                    XamlUserType userType14 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_14_InfoBar_IconSource;
                    xamlMember.Setter = set_14_InfoBar_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
                    XamlUserType userType15 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "IsIconVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_15_InfoBar_IsIconVisible;
                    xamlMember.Setter = set_15_InfoBar_IsIconVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
                    XamlUserType userType16 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "Message", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_16_InfoBar_Message;
                    xamlMember.Setter = set_16_InfoBar_Message;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
                    XamlUserType userType17 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "Severity", "Microsoft.UI.Xaml.Controls.InfoBarSeverity");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_17_InfoBar_Severity;
                    xamlMember.Setter = set_17_InfoBar_Severity;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
                    XamlUserType userType18 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_18_InfoBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
                    XamlUserType userType19 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new XamlMember(this, "Title", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_19_InfoBar_Title;
                    xamlMember.Setter = set_19_InfoBar_Title;
                    break;
                case "GardaBex.UI.Controls.QuotaMeter.Label":
                    XamlUserType userType20 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Controls.QuotaMeter");
                    xamlMember = new XamlMember(this, "Label", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_20_QuotaMeter_Label;
                    xamlMember.Setter = set_20_QuotaMeter_Label;
                    break;
                case "GardaBex.UI.Controls.QuotaMeter.Percent":
                    XamlUserType userType21 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Controls.QuotaMeter");
                    xamlMember = new XamlMember(this, "Percent", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_21_QuotaMeter_Percent;
                    xamlMember.Setter = set_21_QuotaMeter_Percent;
                    break;
                case "GardaBex.UI.Controls.QuotaMeter.Subtitle":
                    XamlUserType userType22 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Controls.QuotaMeter");
                    xamlMember = new XamlMember(this, "Subtitle", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_22_QuotaMeter_Subtitle;
                    xamlMember.Setter = set_22_QuotaMeter_Subtitle;
                    break;
                case "GardaBex.UI.Controls.QuotaMeter.TrailingText":
                    XamlUserType userType23 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Controls.QuotaMeter");
                    xamlMember = new XamlMember(this, "TrailingText", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_23_QuotaMeter_TrailingText;
                    xamlMember.Setter = set_23_QuotaMeter_TrailingText;
                    break;
                case "GardaBex.UI.Controls.QuotaMeter.WarningPercent":
                    XamlUserType userType24 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Controls.QuotaMeter");
                    xamlMember = new XamlMember(this, "WarningPercent", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_24_QuotaMeter_WarningPercent;
                    xamlMember.Setter = set_24_QuotaMeter_WarningPercent;
                    break;
                case "GardaBex.UI.Controls.QuotaMeter.CriticalPercent":
                    XamlUserType userType25 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Controls.QuotaMeter");
                    xamlMember = new XamlMember(this, "CriticalPercent", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_25_QuotaMeter_CriticalPercent;
                    xamlMember.Setter = set_25_QuotaMeter_CriticalPercent;
                    break;
                case "GardaBex.UI.Controls.QuotaMeter.IsStale":
                    XamlUserType userType26 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Controls.QuotaMeter");
                    xamlMember = new XamlMember(this, "IsStale", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_26_QuotaMeter_IsStale;
                    xamlMember.Setter = set_26_QuotaMeter_IsStale;
                    break;
                case "GardaBex.UI.Controls.QuotaMeter.IsLoading":
                    XamlUserType userType27 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Controls.QuotaMeter");
                    xamlMember = new XamlMember(this, "IsLoading", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_27_QuotaMeter_IsLoading;
                    xamlMember.Setter = set_27_QuotaMeter_IsLoading;
                    break;
                case "GardaBex.UI.Controls.QuotaMeter.LastCheck":
                    XamlUserType userType28 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Controls.QuotaMeter");
                    xamlMember = new XamlMember(this, "LastCheck", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_28_QuotaMeter_LastCheck;
                    xamlMember.Setter = set_28_QuotaMeter_LastCheck;
                    break;
                case "GardaBex.UI.Board.BoardSurface.ViewModel":
                    XamlUserType userType29 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.BoardSurface");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Board.BoardViewModel");
                    xamlMember.Getter = get_29_BoardSurface_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.ChangeWorkingDirectoryDialog.ViewModel":
                    XamlUserType userType30 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.ChangeWorkingDirectoryDialog");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Board.ChangeWorkingDirectoryDialogViewModel");
                    xamlMember.Getter = get_30_ChangeWorkingDirectoryDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.ChangeWorkingDirectoryDialog.SelectedPath":
                    XamlUserType userType31 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.ChangeWorkingDirectoryDialog");
                    xamlMember = new XamlMember(this, "SelectedPath", "String");
                    xamlMember.Getter = get_31_ChangeWorkingDirectoryDialog_SelectedPath;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.CreateWorktreeDialog.BranchName":
                    XamlUserType userType32 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.CreateWorktreeDialog");
                    xamlMember = new XamlMember(this, "BranchName", "String");
                    xamlMember.Getter = get_32_CreateWorktreeDialog_BranchName;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.CreateWorktreeDialog.NewPath":
                    XamlUserType userType33 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.CreateWorktreeDialog");
                    xamlMember = new XamlMember(this, "NewPath", "String");
                    xamlMember.Getter = get_33_CreateWorktreeDialog_NewPath;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Minimum":
                    XamlUserType userType34 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "Minimum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_34_NumberBox_Minimum;
                    xamlMember.Setter = set_34_NumberBox_Minimum;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Maximum":
                    XamlUserType userType35 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "Maximum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_35_NumberBox_Maximum;
                    xamlMember.Setter = set_35_NumberBox_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SmallChange":
                    XamlUserType userType36 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "SmallChange", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_36_NumberBox_SmallChange;
                    xamlMember.Setter = set_36_NumberBox_SmallChange;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SpinButtonPlacementMode":
                    XamlUserType userType37 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "SpinButtonPlacementMode", "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_37_NumberBox_SpinButtonPlacementMode;
                    xamlMember.Setter = set_37_NumberBox_SpinButtonPlacementMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.AcceptsExpression":
                    XamlUserType userType38 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "AcceptsExpression", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_38_NumberBox_AcceptsExpression;
                    xamlMember.Setter = set_38_NumberBox_AcceptsExpression;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Description":
                    XamlUserType userType39 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "Description", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_39_NumberBox_Description;
                    xamlMember.Setter = set_39_NumberBox_Description;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Header":
                    XamlUserType userType40 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_40_NumberBox_Header;
                    xamlMember.Setter = set_40_NumberBox_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.HeaderTemplate":
                    XamlUserType userType41 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_41_NumberBox_HeaderTemplate;
                    xamlMember.Setter = set_41_NumberBox_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.IsWrapEnabled":
                    XamlUserType userType42 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "IsWrapEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_42_NumberBox_IsWrapEnabled;
                    xamlMember.Setter = set_42_NumberBox_IsWrapEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.LargeChange":
                    XamlUserType userType43 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "LargeChange", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_43_NumberBox_LargeChange;
                    xamlMember.Setter = set_43_NumberBox_LargeChange;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.NumberFormatter":
                    XamlUserType userType44 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "NumberFormatter", "Windows.Globalization.NumberFormatting.INumberFormatter2");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_44_NumberBox_NumberFormatter;
                    xamlMember.Setter = set_44_NumberBox_NumberFormatter;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.PlaceholderText":
                    XamlUserType userType45 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "PlaceholderText", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_45_NumberBox_PlaceholderText;
                    xamlMember.Setter = set_45_NumberBox_PlaceholderText;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.PreventKeyboardDisplayOnProgrammaticFocus":
                    XamlUserType userType46 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "PreventKeyboardDisplayOnProgrammaticFocus", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_46_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    xamlMember.Setter = set_46_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionFlyout":
                    XamlUserType userType47 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "SelectionFlyout", "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_47_NumberBox_SelectionFlyout;
                    xamlMember.Setter = set_47_NumberBox_SelectionFlyout;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionHighlightColor":
                    XamlUserType userType48 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "SelectionHighlightColor", "Microsoft.UI.Xaml.Media.SolidColorBrush");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_48_NumberBox_SelectionHighlightColor;
                    xamlMember.Setter = set_48_NumberBox_SelectionHighlightColor;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Text":
                    XamlUserType userType49 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "Text", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_49_NumberBox_Text;
                    xamlMember.Setter = set_49_NumberBox_Text;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.TextReadingOrder":
                    XamlUserType userType50 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "TextReadingOrder", "Microsoft.UI.Xaml.TextReadingOrder");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_50_NumberBox_TextReadingOrder;
                    xamlMember.Setter = set_50_NumberBox_TextReadingOrder;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.ValidationMode":
                    XamlUserType userType51 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "ValidationMode", "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_51_NumberBox_ValidationMode;
                    xamlMember.Setter = set_51_NumberBox_ValidationMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Value":
                    XamlUserType userType52 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new XamlMember(this, "Value", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_52_NumberBox_Value;
                    xamlMember.Setter = set_52_NumberBox_Value;
                    break;
                case "Microsoft.UI.Xaml.Controls.RadioButtons.Items":
                    XamlUserType userType53 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new XamlMember(this, "Items", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_53_RadioButtons_Items;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.RadioButtons.MaxColumns":
                    XamlUserType userType54 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new XamlMember(this, "MaxColumns", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_54_RadioButtons_MaxColumns;
                    xamlMember.Setter = set_54_RadioButtons_MaxColumns;
                    break;
                case "Microsoft.UI.Xaml.Controls.RadioButtons.Header":
                    XamlUserType userType55 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_55_RadioButtons_Header;
                    xamlMember.Setter = set_55_RadioButtons_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.RadioButtons.HeaderTemplate":
                    XamlUserType userType56 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_56_RadioButtons_HeaderTemplate;
                    xamlMember.Setter = set_56_RadioButtons_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.RadioButtons.ItemTemplate":
                    XamlUserType userType57 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new XamlMember(this, "ItemTemplate", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_57_RadioButtons_ItemTemplate;
                    xamlMember.Setter = set_57_RadioButtons_ItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.RadioButtons.ItemsSource":
                    XamlUserType userType58 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new XamlMember(this, "ItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_58_RadioButtons_ItemsSource;
                    xamlMember.Setter = set_58_RadioButtons_ItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.RadioButtons.SelectedIndex":
                    XamlUserType userType59 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new XamlMember(this, "SelectedIndex", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_59_RadioButtons_SelectedIndex;
                    xamlMember.Setter = set_59_RadioButtons_SelectedIndex;
                    break;
                case "Microsoft.UI.Xaml.Controls.RadioButtons.SelectedItem":
                    XamlUserType userType60 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new XamlMember(this, "SelectedItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_60_RadioButtons_SelectedItem;
                    xamlMember.Setter = set_60_RadioButtons_SelectedItem;
                    break;
                case "GardaBex.UI.Board.CustomizeTerminalDialog.SelectedForeground":
                    XamlUserType userType61 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.CustomizeTerminalDialog");
                    xamlMember = new XamlMember(this, "SelectedForeground", "String");
                    xamlMember.Getter = get_61_CustomizeTerminalDialog_SelectedForeground;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.CustomizeTerminalDialog.SelectedBackground":
                    XamlUserType userType62 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.CustomizeTerminalDialog");
                    xamlMember = new XamlMember(this, "SelectedBackground", "String");
                    xamlMember.Getter = get_62_CustomizeTerminalDialog_SelectedBackground;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.CustomizeTerminalDialog.SelectedFontFamily":
                    XamlUserType userType63 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.CustomizeTerminalDialog");
                    xamlMember = new XamlMember(this, "SelectedFontFamily", "String");
                    xamlMember.Getter = get_63_CustomizeTerminalDialog_SelectedFontFamily;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.CustomizeTerminalDialog.SelectedFontSize":
                    XamlUserType userType64 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.CustomizeTerminalDialog");
                    xamlMember = new XamlMember(this, "SelectedFontSize", "Int32");
                    xamlMember.Getter = get_64_CustomizeTerminalDialog_SelectedFontSize;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.CustomizeTerminalDialog.SelectedLineHeight":
                    XamlUserType userType65 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.CustomizeTerminalDialog");
                    xamlMember = new XamlMember(this, "SelectedLineHeight", "Double");
                    xamlMember.Getter = get_65_CustomizeTerminalDialog_SelectedLineHeight;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.CustomizeTerminalDialog.WasResetToDefault":
                    XamlUserType userType66 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.CustomizeTerminalDialog");
                    xamlMember = new XamlMember(this, "WasResetToDefault", "Boolean");
                    xamlMember.Getter = get_66_CustomizeTerminalDialog_WasResetToDefault;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.CustomizeTerminalDialog.SelectedSkinId":
                    XamlUserType userType67 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.CustomizeTerminalDialog");
                    xamlMember = new XamlMember(this, "SelectedSkinId", "String");
                    xamlMember.Getter = get_67_CustomizeTerminalDialog_SelectedSkinId;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                    XamlUserType userType68 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new XamlMember(this, "IsActive", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_68_ProgressRing_IsActive;
                    xamlMember.Setter = set_68_ProgressRing_IsActive;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                    XamlUserType userType69 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_69_ProgressRing_IsIndeterminate;
                    xamlMember.Setter = set_69_ProgressRing_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                    XamlUserType userType70 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new XamlMember(this, "Maximum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_70_ProgressRing_Maximum;
                    xamlMember.Setter = set_70_ProgressRing_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                    XamlUserType userType71 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new XamlMember(this, "Minimum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_71_ProgressRing_Minimum;
                    xamlMember.Setter = set_71_ProgressRing_Minimum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                    XamlUserType userType72 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                    xamlMember.Getter = get_72_ProgressRing_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                    XamlUserType userType73 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new XamlMember(this, "Value", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_73_ProgressRing_Value;
                    xamlMember.Setter = set_73_ProgressRing_Value;
                    break;
                case "GardaBex.UI.Board.NewSessionSurface.ViewModel":
                    XamlUserType userType74 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.NewSessionSurface");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Board.NewSessionViewModel");
                    xamlMember.Getter = get_74_NewSessionSurface_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.CanGoBack":
                    XamlUserType userType75 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new XamlMember(this, "CanGoBack", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_75_WebView2_CanGoBack;
                    xamlMember.Setter = set_75_WebView2_CanGoBack;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.CanGoForward":
                    XamlUserType userType76 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new XamlMember(this, "CanGoForward", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_76_WebView2_CanGoForward;
                    xamlMember.Setter = set_76_WebView2_CanGoForward;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.CoreWebView2":
                    XamlUserType userType77 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new XamlMember(this, "CoreWebView2", "Microsoft.Web.WebView2.Core.CoreWebView2");
                    xamlMember.Getter = get_77_WebView2_CoreWebView2;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.DefaultBackgroundColor":
                    XamlUserType userType78 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new XamlMember(this, "DefaultBackgroundColor", "Windows.UI.Color");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_78_WebView2_DefaultBackgroundColor;
                    xamlMember.Setter = set_78_WebView2_DefaultBackgroundColor;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.Source":
                    XamlUserType userType79 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new XamlMember(this, "Source", "System.Uri");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_79_WebView2_Source;
                    xamlMember.Setter = set_79_WebView2_Source;
                    break;
                case "GardaBex.UI.Board.SkinCard.ActiveSkin":
                    XamlUserType userType80 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SkinCard");
                    xamlMember = new XamlMember(this, "ActiveSkin", "GardaBex.Skins.LoadedSkin");
                    xamlMember.Getter = get_80_SkinCard_ActiveSkin;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.SkinCard.ViewModel":
                    XamlUserType userType81 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SkinCard");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Board.SessionCardViewModel");
                    xamlMember.Getter = get_81_SkinCard_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.SwitchBranchDialog.ViewModel":
                    XamlUserType userType82 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SwitchBranchDialog");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Board.SwitchBranchDialogViewModel");
                    xamlMember.Getter = get_82_SwitchBranchDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.SwitchBranchDialog.LastFetchedDisplay":
                    XamlUserType userType83 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SwitchBranchDialog");
                    xamlMember = new XamlMember(this, "LastFetchedDisplay", "String");
                    xamlMember.Getter = get_83_SwitchBranchDialog_LastFetchedDisplay;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.SwitchBranchDialog.PullTooltip":
                    XamlUserType userType84 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SwitchBranchDialog");
                    xamlMember = new XamlMember(this, "PullTooltip", "String");
                    xamlMember.Getter = get_84_SwitchBranchDialog_PullTooltip;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.SwitchBranchDialog.SelectedBranchName":
                    XamlUserType userType85 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SwitchBranchDialog");
                    xamlMember = new XamlMember(this, "SelectedBranchName", "String");
                    xamlMember.Getter = get_85_SwitchBranchDialog_SelectedBranchName;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.IsExpanded":
                    XamlUserType userType86 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_86_Expander_IsExpanded;
                    xamlMember.Setter = set_86_Expander_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.Header":
                    XamlUserType userType87 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_87_Expander_Header;
                    xamlMember.Setter = set_87_Expander_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.ExpandDirection":
                    XamlUserType userType88 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new XamlMember(this, "ExpandDirection", "Microsoft.UI.Xaml.Controls.ExpandDirection");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_88_Expander_ExpandDirection;
                    xamlMember.Setter = set_88_Expander_ExpandDirection;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplate":
                    XamlUserType userType89 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_89_Expander_HeaderTemplate;
                    xamlMember.Setter = set_89_Expander_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplateSelector":
                    XamlUserType userType90 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new XamlMember(this, "HeaderTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_90_Expander_HeaderTemplateSelector;
                    xamlMember.Setter = set_90_Expander_HeaderTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.TemplateSettings":
                    XamlUserType userType91 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings");
                    xamlMember.Getter = get_91_Expander_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.WorktreeManager.WorktreeManagerDialog.ViewModel":
                    XamlUserType userType92 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.WorktreeManager.WorktreeManagerDialog");
                    xamlMember = new XamlMember(this, "ViewModel", "GardaBex.UI.Board.WorktreeManager.WorktreeManagerViewModel");
                    xamlMember.Getter = get_92_WorktreeManagerDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.ItemsSource":
                    XamlUserType userType93 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "ItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_93_TreeView_ItemsSource;
                    xamlMember.Setter = set_93_TreeView_ItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.SelectionMode":
                    XamlUserType userType94 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "SelectionMode", "Microsoft.UI.Xaml.Controls.TreeViewSelectionMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_94_TreeView_SelectionMode;
                    xamlMember.Setter = set_94_TreeView_SelectionMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.ItemTemplate":
                    XamlUserType userType95 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "ItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_95_TreeView_ItemTemplate;
                    xamlMember.Setter = set_95_TreeView_ItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.CanDragItems":
                    XamlUserType userType96 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "CanDragItems", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_96_TreeView_CanDragItems;
                    xamlMember.Setter = set_96_TreeView_CanDragItems;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.CanReorderItems":
                    XamlUserType userType97 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "CanReorderItems", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_97_TreeView_CanReorderItems;
                    xamlMember.Setter = set_97_TreeView_CanReorderItems;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.ItemContainerStyle":
                    XamlUserType userType98 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "ItemContainerStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_98_TreeView_ItemContainerStyle;
                    xamlMember.Setter = set_98_TreeView_ItemContainerStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.ItemContainerStyleSelector":
                    XamlUserType userType99 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "ItemContainerStyleSelector", "Microsoft.UI.Xaml.Controls.StyleSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_99_TreeView_ItemContainerStyleSelector;
                    xamlMember.Setter = set_99_TreeView_ItemContainerStyleSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.ItemContainerTransitions":
                    XamlUserType userType100 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "ItemContainerTransitions", "Microsoft.UI.Xaml.Media.Animation.TransitionCollection");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_100_TreeView_ItemContainerTransitions;
                    xamlMember.Setter = set_100_TreeView_ItemContainerTransitions;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.ItemTemplateSelector":
                    XamlUserType userType101 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "ItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_101_TreeView_ItemTemplateSelector;
                    xamlMember.Setter = set_101_TreeView_ItemTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.RootNodes":
                    XamlUserType userType102 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "RootNodes", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_102_TreeView_RootNodes;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                    XamlUserType userType103 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_103_TreeViewNode_Children;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                    XamlUserType userType104 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_104_TreeViewNode_Content;
                    xamlMember.Setter = set_104_TreeViewNode_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                    XamlUserType userType105 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "Depth", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_105_TreeViewNode_Depth;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                    XamlUserType userType106 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "HasChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_106_TreeViewNode_HasChildren;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                    XamlUserType userType107 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.Getter = get_107_TreeViewNode_HasUnrealizedChildren;
                    xamlMember.Setter = set_107_TreeViewNode_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                    XamlUserType userType108 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_108_TreeViewNode_IsExpanded;
                    xamlMember.Setter = set_108_TreeViewNode_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                    XamlUserType userType109 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember.Getter = get_109_TreeViewNode_Parent;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.SelectedItem":
                    XamlUserType userType110 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "SelectedItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_110_TreeView_SelectedItem;
                    xamlMember.Setter = set_110_TreeView_SelectedItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.SelectedItems":
                    XamlUserType userType111 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "SelectedItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.Getter = get_111_TreeView_SelectedItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.SelectedNode":
                    XamlUserType userType112 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "SelectedNode", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember.Getter = get_112_TreeView_SelectedNode;
                    xamlMember.Setter = set_112_TreeView_SelectedNode;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeView.SelectedNodes":
                    XamlUserType userType113 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new XamlMember(this, "SelectedNodes", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_113_TreeView_SelectedNodes;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewItem.ItemsSource":
                    XamlUserType userType114 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                    xamlMember = new XamlMember(this, "ItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_114_TreeViewItem_ItemsSource;
                    xamlMember.Setter = set_114_TreeViewItem_ItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewItem.CollapsedGlyph":
                    XamlUserType userType115 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                    xamlMember = new XamlMember(this, "CollapsedGlyph", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_115_TreeViewItem_CollapsedGlyph;
                    xamlMember.Setter = set_115_TreeViewItem_CollapsedGlyph;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewItem.ExpandedGlyph":
                    XamlUserType userType116 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                    xamlMember = new XamlMember(this, "ExpandedGlyph", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_116_TreeViewItem_ExpandedGlyph;
                    xamlMember.Setter = set_116_TreeViewItem_ExpandedGlyph;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewItem.GlyphBrush":
                    XamlUserType userType117 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                    xamlMember = new XamlMember(this, "GlyphBrush", "Microsoft.UI.Xaml.Media.Brush");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_117_TreeViewItem_GlyphBrush;
                    xamlMember.Setter = set_117_TreeViewItem_GlyphBrush;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewItem.GlyphOpacity":
                    XamlUserType userType118 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                    xamlMember = new XamlMember(this, "GlyphOpacity", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_118_TreeViewItem_GlyphOpacity;
                    xamlMember.Setter = set_118_TreeViewItem_GlyphOpacity;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewItem.GlyphSize":
                    XamlUserType userType119 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                    xamlMember = new XamlMember(this, "GlyphSize", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_119_TreeViewItem_GlyphSize;
                    xamlMember.Setter = set_119_TreeViewItem_GlyphSize;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewItem.HasUnrealizedChildren":
                    XamlUserType userType120 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                    xamlMember = new XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_120_TreeViewItem_HasUnrealizedChildren;
                    xamlMember.Setter = set_120_TreeViewItem_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewItem.IsExpanded":
                    XamlUserType userType121 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                    xamlMember = new XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_121_TreeViewItem_IsExpanded;
                    xamlMember.Setter = set_121_TreeViewItem_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewItem.TreeViewItemTemplateSettings":
                    XamlUserType userType122 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                    xamlMember = new XamlMember(this, "TreeViewItemTemplateSettings", "Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_122_TreeViewItem_TreeViewItemTemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Files.FileTreePanel.RootItems":
                    XamlUserType userType123 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreePanel");
                    xamlMember = new XamlMember(this, "RootItems", "System.Collections.ObjectModel.ObservableCollection`1<GardaBex.UI.Files.FileTreeItem>");
                    xamlMember.Getter = get_123_FileTreePanel_RootItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Files.FileTreeItem.Name":
                    XamlUserType userType124 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreeItem");
                    xamlMember = new XamlMember(this, "Name", "String");
                    xamlMember.Getter = get_124_FileTreeItem_Name;
                    xamlMember.Setter = set_124_FileTreeItem_Name;
                    break;
                case "GardaBex.UI.Files.FileTreeItem.FullPath":
                    XamlUserType userType125 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreeItem");
                    xamlMember = new XamlMember(this, "FullPath", "String");
                    xamlMember.Getter = get_125_FileTreeItem_FullPath;
                    xamlMember.Setter = set_125_FileTreeItem_FullPath;
                    break;
                case "GardaBex.UI.Files.FileTreeItem.IsDirectory":
                    XamlUserType userType126 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreeItem");
                    xamlMember = new XamlMember(this, "IsDirectory", "Boolean");
                    xamlMember.Getter = get_126_FileTreeItem_IsDirectory;
                    xamlMember.Setter = set_126_FileTreeItem_IsDirectory;
                    break;
                case "GardaBex.UI.Files.FileTreeItem.Glyph":
                    XamlUserType userType127 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreeItem");
                    xamlMember = new XamlMember(this, "Glyph", "String");
                    xamlMember.Getter = get_127_FileTreeItem_Glyph;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Files.FileTreeItem.Children":
                    XamlUserType userType128 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreeItem");
                    xamlMember = new XamlMember(this, "Children", "System.Collections.ObjectModel.ObservableCollection`1<GardaBex.UI.Files.FileTreeItem>");
                    xamlMember.Getter = get_128_FileTreeItem_Children;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Files.FileTreeItem.Loaded":
                    XamlUserType userType129 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreeItem");
                    xamlMember = new XamlMember(this, "Loaded", "Boolean");
                    xamlMember.Getter = get_129_FileTreeItem_Loaded;
                    xamlMember.Setter = set_129_FileTreeItem_Loaded;
                    break;
                case "GardaBex.UI.Files.FileTreeItem.IsPlaceholder":
                    XamlUserType userType130 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreeItem");
                    xamlMember = new XamlMember(this, "IsPlaceholder", "Boolean");
                    xamlMember.Getter = get_130_FileTreeItem_IsPlaceholder;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Files.FileTreePanel.ResultItems":
                    XamlUserType userType131 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreePanel");
                    xamlMember = new XamlMember(this, "ResultItems", "System.Collections.ObjectModel.ObservableCollection`1<GardaBex.UI.Files.WorkspaceFile>");
                    xamlMember.Getter = get_131_FileTreePanel_ResultItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Files.WorkspaceFile.Name":
                    XamlUserType userType132 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.WorkspaceFile");
                    xamlMember = new XamlMember(this, "Name", "String");
                    xamlMember.Getter = get_132_WorkspaceFile_Name;
                    xamlMember.Setter = set_132_WorkspaceFile_Name;
                    break;
                case "GardaBex.UI.Files.WorkspaceFile.RelativePath":
                    XamlUserType userType133 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.WorkspaceFile");
                    xamlMember = new XamlMember(this, "RelativePath", "String");
                    xamlMember.Getter = get_133_WorkspaceFile_RelativePath;
                    xamlMember.Setter = set_133_WorkspaceFile_RelativePath;
                    break;
                case "GardaBex.UI.Files.WorkspaceFile.FullPath":
                    XamlUserType userType134 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.WorkspaceFile");
                    xamlMember = new XamlMember(this, "FullPath", "String");
                    xamlMember.Getter = get_134_WorkspaceFile_FullPath;
                    xamlMember.Setter = set_134_WorkspaceFile_FullPath;
                    break;
                case "GardaBex.UI.Files.FileTreePanel.MentionActivated":
                    XamlUserType userType135 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Files.FileTreePanel");
                    xamlMember = new XamlMember(this, "MentionActivated", "System.Action`1<String>");
                    xamlMember.Getter = get_135_FileTreePanel_MentionActivated;
                    xamlMember.Setter = set_135_FileTreePanel_MentionActivated;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabItems":
                    XamlUserType userType136 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "TabItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_136_TabView_TabItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.IsAddTabButtonVisible":
                    XamlUserType userType137 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "IsAddTabButtonVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_137_TabView_IsAddTabButtonVisible;
                    xamlMember.Setter = set_137_TabView_IsAddTabButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.CanReorderTabs":
                    XamlUserType userType138 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "CanReorderTabs", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_138_TabView_CanReorderTabs;
                    xamlMember.Setter = set_138_TabView_CanReorderTabs;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.CanDragTabs":
                    XamlUserType userType139 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "CanDragTabs", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_139_TabView_CanDragTabs;
                    xamlMember.Setter = set_139_TabView_CanDragTabs;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.AddTabButtonCommand":
                    XamlUserType userType140 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "AddTabButtonCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_140_TabView_AddTabButtonCommand;
                    xamlMember.Setter = set_140_TabView_AddTabButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.AddTabButtonCommandParameter":
                    XamlUserType userType141 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "AddTabButtonCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_141_TabView_AddTabButtonCommandParameter;
                    xamlMember.Setter = set_141_TabView_AddTabButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.AllowDropTabs":
                    XamlUserType userType142 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "AllowDropTabs", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_142_TabView_AllowDropTabs;
                    xamlMember.Setter = set_142_TabView_AllowDropTabs;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.CanTearOutTabs":
                    XamlUserType userType143 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "CanTearOutTabs", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_143_TabView_CanTearOutTabs;
                    xamlMember.Setter = set_143_TabView_CanTearOutTabs;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.CloseButtonOverlayMode":
                    XamlUserType userType144 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "CloseButtonOverlayMode", "Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_144_TabView_CloseButtonOverlayMode;
                    xamlMember.Setter = set_144_TabView_CloseButtonOverlayMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.SelectedIndex":
                    XamlUserType userType145 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "SelectedIndex", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_145_TabView_SelectedIndex;
                    xamlMember.Setter = set_145_TabView_SelectedIndex;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.SelectedItem":
                    XamlUserType userType146 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "SelectedItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_146_TabView_SelectedItem;
                    xamlMember.Setter = set_146_TabView_SelectedItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabItemTemplate":
                    XamlUserType userType147 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "TabItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_147_TabView_TabItemTemplate;
                    xamlMember.Setter = set_147_TabView_TabItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabItemTemplateSelector":
                    XamlUserType userType148 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "TabItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_148_TabView_TabItemTemplateSelector;
                    xamlMember.Setter = set_148_TabView_TabItemTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabItemsSource":
                    XamlUserType userType149 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "TabItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_149_TabView_TabItemsSource;
                    xamlMember.Setter = set_149_TabView_TabItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabStripFooter":
                    XamlUserType userType150 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "TabStripFooter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_150_TabView_TabStripFooter;
                    xamlMember.Setter = set_150_TabView_TabStripFooter;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabStripFooterTemplate":
                    XamlUserType userType151 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "TabStripFooterTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_151_TabView_TabStripFooterTemplate;
                    xamlMember.Setter = set_151_TabView_TabStripFooterTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabStripHeader":
                    XamlUserType userType152 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "TabStripHeader", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_152_TabView_TabStripHeader;
                    xamlMember.Setter = set_152_TabView_TabStripHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabStripHeaderTemplate":
                    XamlUserType userType153 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "TabStripHeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_153_TabView_TabStripHeaderTemplate;
                    xamlMember.Setter = set_153_TabView_TabStripHeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabView.TabWidthMode":
                    XamlUserType userType154 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabView");
                    xamlMember = new XamlMember(this, "TabWidthMode", "Microsoft.UI.Xaml.Controls.TabViewWidthMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_154_TabView_TabWidthMode;
                    xamlMember.Setter = set_154_TabView_TabWidthMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabViewItem.Header":
                    XamlUserType userType155 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    xamlMember = new XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_155_TabViewItem_Header;
                    xamlMember.Setter = set_155_TabViewItem_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabViewItem.IsClosable":
                    XamlUserType userType156 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    xamlMember = new XamlMember(this, "IsClosable", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_156_TabViewItem_IsClosable;
                    xamlMember.Setter = set_156_TabViewItem_IsClosable;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabViewItem.HeaderTemplate":
                    XamlUserType userType157 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    xamlMember = new XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_157_TabViewItem_HeaderTemplate;
                    xamlMember.Setter = set_157_TabViewItem_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabViewItem.IconSource":
                    XamlUserType userType158 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    xamlMember = new XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_158_TabViewItem_IconSource;
                    xamlMember.Setter = set_158_TabViewItem_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.TabViewItem.TabViewTemplateSettings":
                    XamlUserType userType159 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TabViewItem");
                    xamlMember = new XamlMember(this, "TabViewTemplateSettings", "Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_159_TabViewItem_TabViewTemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "GardaBex.UI.Board.SettingsDialog.AutoCollapseOnWorking":
                    XamlUserType userType160 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "AutoCollapseOnWorking", "Boolean");
                    xamlMember.Getter = get_160_SettingsDialog_AutoCollapseOnWorking;
                    xamlMember.Setter = set_160_SettingsDialog_AutoCollapseOnWorking;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.SubmitWithoutCollapseInverted":
                    XamlUserType userType161 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "SubmitWithoutCollapseInverted", "Boolean");
                    xamlMember.Getter = get_161_SettingsDialog_SubmitWithoutCollapseInverted;
                    xamlMember.Setter = set_161_SettingsDialog_SubmitWithoutCollapseInverted;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.GitExecutablePath":
                    XamlUserType userType162 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "GitExecutablePath", "String");
                    xamlMember.Getter = get_162_SettingsDialog_GitExecutablePath;
                    xamlMember.Setter = set_162_SettingsDialog_GitExecutablePath;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.ShellCommand":
                    XamlUserType userType163 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "ShellCommand", "String");
                    xamlMember.Getter = get_163_SettingsDialog_ShellCommand;
                    xamlMember.Setter = set_163_SettingsDialog_ShellCommand;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.CommentIntro":
                    XamlUserType userType164 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "CommentIntro", "String");
                    xamlMember.Getter = get_164_SettingsDialog_CommentIntro;
                    xamlMember.Setter = set_164_SettingsDialog_CommentIntro;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.ShowUnseenMarker":
                    XamlUserType userType165 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "ShowUnseenMarker", "Boolean");
                    xamlMember.Getter = get_165_SettingsDialog_ShowUnseenMarker;
                    xamlMember.Setter = set_165_SettingsDialog_ShowUnseenMarker;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.NotifyOnFinishDefault":
                    XamlUserType userType166 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "NotifyOnFinishDefault", "Boolean");
                    xamlMember.Getter = get_166_SettingsDialog_NotifyOnFinishDefault;
                    xamlMember.Setter = set_166_SettingsDialog_NotifyOnFinishDefault;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.TurnEndMinSeconds":
                    XamlUserType userType167 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "TurnEndMinSeconds", "Int32");
                    xamlMember.Getter = get_167_SettingsDialog_TurnEndMinSeconds;
                    xamlMember.Setter = set_167_SettingsDialog_TurnEndMinSeconds;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.SendDiagnosticReports":
                    XamlUserType userType168 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "SendDiagnosticReports", "Boolean");
                    xamlMember.Getter = get_168_SettingsDialog_SendDiagnosticReports;
                    xamlMember.Setter = set_168_SettingsDialog_SendDiagnosticReports;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.AnthropicMaxTokens":
                    XamlUserType userType169 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "AnthropicMaxTokens", "Int64");
                    xamlMember.Setter = set_169_SettingsDialog_AnthropicMaxTokens;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.UserLimitKTokens":
                    XamlUserType userType170 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "UserLimitKTokens", "System.Nullable`1<Double>");
                    xamlMember.Getter = get_170_SettingsDialog_UserLimitKTokens;
                    xamlMember.Setter = set_170_SettingsDialog_UserLimitKTokens;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.WarningKTokens":
                    XamlUserType userType171 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "WarningKTokens", "Double");
                    xamlMember.Getter = get_171_SettingsDialog_WarningKTokens;
                    xamlMember.Setter = set_171_SettingsDialog_WarningKTokens;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.CriticalKTokens":
                    XamlUserType userType172 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "CriticalKTokens", "Double");
                    xamlMember.Getter = get_172_SettingsDialog_CriticalKTokens;
                    xamlMember.Setter = set_172_SettingsDialog_CriticalKTokens;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.Sounds":
                    XamlUserType userType173 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "Sounds", "GardaBex.UI.Board.SoundsSectionViewModel");
                    xamlMember.Getter = get_173_SettingsDialog_Sounds;
                    xamlMember.Setter = set_173_SettingsDialog_Sounds;
                    break;
                case "GardaBex.UI.Board.SettingsDialog.UpdateFeedUrl":
                    XamlUserType userType174 = (XamlUserType)this.GetXamlTypeByName("GardaBex.UI.Board.SettingsDialog");
                    xamlMember = new XamlMember(this, "UpdateFeedUrl", "String");
                    xamlMember.Getter = get_174_SettingsDialog_UpdateFeedUrl;
                    xamlMember.Setter = set_174_SettingsDialog_UpdateFeedUrl;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Left":
                    XamlUserType userType175 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new XamlMember(this, "Left", "Double");
                    xamlMember.Getter = get_175_Thickness_Left;
                    xamlMember.Setter = set_175_Thickness_Left;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Top":
                    XamlUserType userType176 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new XamlMember(this, "Top", "Double");
                    xamlMember.Getter = get_176_Thickness_Top;
                    xamlMember.Setter = set_176_Thickness_Top;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Right":
                    XamlUserType userType177 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new XamlMember(this, "Right", "Double");
                    xamlMember.Getter = get_177_Thickness_Right;
                    xamlMember.Setter = set_177_Thickness_Right;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Bottom":
                    XamlUserType userType178 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new XamlMember(this, "Bottom", "Double");
                    xamlMember.Getter = get_178_Thickness_Bottom;
                    xamlMember.Setter = set_178_Thickness_Bottom;
                    break;
                case "Microsoft.UI.Xaml.GridLength.Value":
                    XamlUserType userType179 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                    xamlMember = new XamlMember(this, "Value", "Double");
                    xamlMember.Getter = get_179_GridLength_Value;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.GridLength.GridUnitType":
                    XamlUserType userType180 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                    xamlMember = new XamlMember(this, "GridUnitType", "Microsoft.UI.Xaml.GridUnitType");
                    xamlMember.Getter = get_180_GridLength_GridUnitType;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.GridLength.IsAbsolute":
                    XamlUserType userType181 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                    xamlMember = new XamlMember(this, "IsAbsolute", "Boolean");
                    xamlMember.Getter = get_181_GridLength_IsAbsolute;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.GridLength.IsAuto":
                    XamlUserType userType182 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                    xamlMember = new XamlMember(this, "IsAuto", "Boolean");
                    xamlMember.Getter = get_182_GridLength_IsAuto;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.GridLength.IsStar":
                    XamlUserType userType183 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                    xamlMember = new XamlMember(this, "IsStar", "Boolean");
                    xamlMember.Getter = get_183_GridLength_IsStar;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate":
                    XamlUserType userType184 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_184_ProgressBar_IsIndeterminate;
                    xamlMember.Setter = set_184_ProgressBar_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowError":
                    XamlUserType userType185 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new XamlMember(this, "ShowError", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_185_ProgressBar_ShowError;
                    xamlMember.Setter = set_185_ProgressBar_ShowError;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused":
                    XamlUserType userType186 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new XamlMember(this, "ShowPaused", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_186_ProgressBar_ShowPaused;
                    xamlMember.Setter = set_186_ProgressBar_ShowPaused;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings":
                    XamlUserType userType187 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings");
                    xamlMember.Getter = get_187_ProgressBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.SelectorBar.Items":
                    XamlUserType userType188 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBar");
                    xamlMember = new XamlMember(this, "Items", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.SelectorBarItem>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_188_SelectorBar_Items;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemContainer.Child":
                    XamlUserType userType189 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemContainer");
                    xamlMember = new XamlMember(this, "Child", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_189_ItemContainer_Child;
                    xamlMember.Setter = set_189_ItemContainer_Child;
                    break;
                case "Microsoft.UI.Xaml.Controls.SelectorBarItem.Text":
                    XamlUserType userType190 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBarItem");
                    xamlMember = new XamlMember(this, "Text", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_190_SelectorBarItem_Text;
                    xamlMember.Setter = set_190_SelectorBarItem_Text;
                    break;
                case "Microsoft.UI.Xaml.Controls.SelectorBarItem.Icon":
                    XamlUserType userType191 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBarItem");
                    xamlMember = new XamlMember(this, "Icon", "Microsoft.UI.Xaml.Controls.IconElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_191_SelectorBarItem_Icon;
                    xamlMember.Setter = set_191_SelectorBarItem_Icon;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemContainer.IsSelected":
                    XamlUserType userType192 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemContainer");
                    xamlMember = new XamlMember(this, "IsSelected", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_192_ItemContainer_IsSelected;
                    xamlMember.Setter = set_192_ItemContainer_IsSelected;
                    break;
                case "Microsoft.UI.Xaml.Controls.SelectorBar.SelectedItem":
                    XamlUserType userType193 = (XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBar");
                    xamlMember = new XamlMember(this, "SelectedItem", "Microsoft.UI.Xaml.Controls.SelectorBarItem");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_193_SelectorBar_SelectedItem;
                    xamlMember.Setter = set_193_SelectorBar_SelectedItem;
                    break;
            }
            return xamlMember;
        }
    }
}
