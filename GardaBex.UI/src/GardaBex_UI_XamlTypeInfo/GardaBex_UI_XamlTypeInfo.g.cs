#pragma warning disable 1591

namespace GardaBex.UI.GardaBex_UI_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2604")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        string[] _typeNameTable = null;
        global::System.Type[] _typeTable = null;
        global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {
                if(_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByType(type);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                var xamlUserType = xamlType as global::GardaBex.UI.GardaBex_UI_XamlTypeInfo.XamlUserType;
                if ( xamlType == null || (xamlUserType != null && xamlUserType.IsReturnTypeStub && !xamlUserType.IsLocalType))
                {
                    var otherXamlType = CheckOtherMetadataProvidersForType(type);
                    if (otherXamlType != null)
                    {
                        if (otherXamlType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherXamlType;
                        }
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByName(typeName);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                var xamlUserType = xamlType as global::GardaBex.UI.GardaBex_UI_XamlTypeInfo.XamlUserType;
                if ( xamlType == null || (xamlUserType != null && xamlUserType.IsReturnTypeStub && !xamlUserType.IsLocalType))
                {
                    var otherXamlType = CheckOtherMetadataProvidersForName(typeName);
                    if (otherXamlType != null)
                    {
                        if (otherXamlType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherXamlType;
                        }
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }

            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlMember xamlMember;
            lock (_xamlMembers)
            {
                if(_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                xamlMember = CreateXamlMember(longMemberName);
                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }
            return xamlMember;
        }

        void InitTypeTables()
        {
            _typeNameTable = new string[123];
            _typeNameTable[0] = "GardaBex.UI.Account.AccountView";
            _typeNameTable[1] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[2] = "GardaBex.UI.Account.AccountViewModel";
            _typeNameTable[3] = "CommunityToolkit.Mvvm.ComponentModel.ObservableObject";
            _typeNameTable[4] = "Object";
            _typeNameTable[5] = "GardaBex.UI.Account.SubscriptionViewModel";
            _typeNameTable[6] = "GardaBex.UI.Account.AccountDialog";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Controls.ContentDialog";
            _typeNameTable[8] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[9] = "GardaBex.UI.Account.SubscriptionView";
            _typeNameTable[10] = "GardaBex.UI.Lock.SoftWarnBanner";
            _typeNameTable[11] = "GardaBex.UI.Lock.SoftWarnBannerViewModel";
            _typeNameTable[12] = "GardaBex.UI.Board.Sidebar";
            _typeNameTable[13] = "GardaBex.UI.Focus.FocusSurface";
            _typeNameTable[14] = "GardaBex.UI.Updates.WhatsNewPage";
            _typeNameTable[15] = "Microsoft.UI.Xaml.Controls.InfoBar";
            _typeNameTable[16] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[17] = "Boolean";
            _typeNameTable[18] = "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";
            _typeNameTable[19] = "System.Windows.Input.ICommand";
            _typeNameTable[20] = "Microsoft.UI.Xaml.Style";
            _typeNameTable[21] = "Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[22] = "Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[23] = "String";
            _typeNameTable[24] = "Microsoft.UI.Xaml.Controls.InfoBarSeverity";
            _typeNameTable[25] = "System.Enum";
            _typeNameTable[26] = "System.ValueType";
            _typeNameTable[27] = "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";
            _typeNameTable[28] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[29] = "GardaBex.UI.Controls.QuotaMeter";
            _typeNameTable[30] = "Double";
            _typeNameTable[31] = "GardaBex.UI.Board.BoardSurface";
            _typeNameTable[32] = "GardaBex.UI.Board.BoardViewModel";
            _typeNameTable[33] = "GardaBex.UI.Board.ChangeWorkingDirectoryDialog";
            _typeNameTable[34] = "GardaBex.UI.Board.ChangeWorkingDirectoryDialogViewModel";
            _typeNameTable[35] = "GardaBex.UI.Board.CreateWorktreeDialog";
            _typeNameTable[36] = "Microsoft.UI.Xaml.Controls.NumberBox";
            _typeNameTable[37] = "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode";
            _typeNameTable[38] = "Windows.Globalization.NumberFormatting.INumberFormatter2";
            _typeNameTable[39] = "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase";
            _typeNameTable[40] = "Microsoft.UI.Xaml.Media.SolidColorBrush";
            _typeNameTable[41] = "Microsoft.UI.Xaml.TextReadingOrder";
            _typeNameTable[42] = "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode";
            _typeNameTable[43] = "Microsoft.UI.Xaml.Controls.RadioButtons";
            _typeNameTable[44] = "System.Collections.Generic.IList`1<Object>";
            _typeNameTable[45] = "Int32";
            _typeNameTable[46] = "GardaBex.UI.Board.CustomizeTerminalDialog";
            _typeNameTable[47] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[48] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[49] = "GardaBex.UI.Board.NewSessionSurface";
            _typeNameTable[50] = "GardaBex.UI.Board.NewSessionViewModel";
            _typeNameTable[51] = "GardaBex.UI.Board.StatusToBrushConverter";
            _typeNameTable[52] = "GardaBex.UI.Converters.HexToBrushConverter";
            _typeNameTable[53] = "Microsoft.UI.Xaml.Controls.ListViewItem";
            _typeNameTable[54] = "Microsoft.UI.Xaml.Controls.WebView2";
            _typeNameTable[55] = "Microsoft.UI.Xaml.FrameworkElement";
            _typeNameTable[56] = "Microsoft.Web.WebView2.Core.CoreWebView2";
            _typeNameTable[57] = "Windows.UI.Color";
            _typeNameTable[58] = "System.Uri";
            _typeNameTable[59] = "GardaBex.UI.Board.SkinCard";
            _typeNameTable[60] = "GardaBex.Skins.LoadedSkin";
            _typeNameTable[61] = "GardaBex.UI.Board.SessionCardViewModel";
            _typeNameTable[62] = "GardaBex.UI.Board.SwitchBranchDialog";
            _typeNameTable[63] = "GardaBex.UI.Board.SwitchBranchDialogViewModel";
            _typeNameTable[64] = "Microsoft.UI.Xaml.Controls.Expander";
            _typeNameTable[65] = "Microsoft.UI.Xaml.Controls.ExpandDirection";
            _typeNameTable[66] = "Microsoft.UI.Xaml.Controls.DataTemplateSelector";
            _typeNameTable[67] = "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings";
            _typeNameTable[68] = "GardaBex.UI.Board.WorktreeManager.WorktreeManagerDialog";
            _typeNameTable[69] = "GardaBex.UI.Board.WorktreeManager.WorktreeManagerViewModel";
            _typeNameTable[70] = "GardaBex.UI.ChangeView.ChangesPanel";
            _typeNameTable[71] = "GardaBex.UI.Diagnostics.DiagnosticConsentDialog";
            _typeNameTable[72] = "Microsoft.UI.Xaml.Controls.TreeView";
            _typeNameTable[73] = "Microsoft.UI.Xaml.Controls.TreeViewSelectionMode";
            _typeNameTable[74] = "Microsoft.UI.Xaml.Controls.StyleSelector";
            _typeNameTable[75] = "Microsoft.UI.Xaml.Media.Animation.TransitionCollection";
            _typeNameTable[76] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";
            _typeNameTable[77] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[78] = "Microsoft.UI.Xaml.Controls.TreeViewItem";
            _typeNameTable[79] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[80] = "Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings";
            _typeNameTable[81] = "GardaBex.UI.Files.FileTreePanel";
            _typeNameTable[82] = "System.Collections.ObjectModel.ObservableCollection`1<GardaBex.UI.Files.FileTreeItem>";
            _typeNameTable[83] = "System.Collections.ObjectModel.Collection`1<GardaBex.UI.Files.FileTreeItem>";
            _typeNameTable[84] = "GardaBex.UI.Files.FileTreeItem";
            _typeNameTable[85] = "System.Collections.ObjectModel.ObservableCollection`1<GardaBex.UI.Files.WorkspaceFile>";
            _typeNameTable[86] = "System.Collections.ObjectModel.Collection`1<GardaBex.UI.Files.WorkspaceFile>";
            _typeNameTable[87] = "GardaBex.UI.Files.WorkspaceFile";
            _typeNameTable[88] = "System.Action`1<String>";
            _typeNameTable[89] = "System.MulticastDelegate";
            _typeNameTable[90] = "System.Delegate";
            _typeNameTable[91] = "Microsoft.UI.Xaml.Controls.TabView";
            _typeNameTable[92] = "Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode";
            _typeNameTable[93] = "Microsoft.UI.Xaml.Controls.TabViewWidthMode";
            _typeNameTable[94] = "GardaBex.UI.Focus.ShellCommandsPanel";
            _typeNameTable[95] = "Microsoft.UI.Xaml.Controls.TabViewItem";
            _typeNameTable[96] = "Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings";
            _typeNameTable[97] = "GardaBex.UI.Converters.SavedCommandLabelConverter";
            _typeNameTable[98] = "GardaBex.UI.MainWindow";
            _typeNameTable[99] = "Microsoft.UI.Xaml.Window";
            _typeNameTable[100] = "GardaBex.UI.Board.SettingsDialog";
            _typeNameTable[101] = "Int64";
            _typeNameTable[102] = "System.Nullable`1<Double>";
            _typeNameTable[103] = "GardaBex.UI.Board.SoundsSectionViewModel";
            _typeNameTable[104] = "GardaBex.UI.Controls.NullToCollapsedConverter";
            _typeNameTable[105] = "GardaBex.UI.Controls.BoolToVisibilityConverter";
            _typeNameTable[106] = "GardaBex.UI.Controls.StringToVisibilityConverter";
            _typeNameTable[107] = "GardaBex.UI.Controls.IntPositiveToVisibilityConverter";
            _typeNameTable[108] = "GardaBex.UI.Controls.BoolToRowOpacityConverter";
            _typeNameTable[109] = "GardaBex.UI.Board.BrushKeyToBrushConverter";
            _typeNameTable[110] = "Microsoft.UI.Xaml.Controls.Button";
            _typeNameTable[111] = "Microsoft.UI.Xaml.Thickness";
            _typeNameTable[112] = "Microsoft.UI.Xaml.GridLength";
            _typeNameTable[113] = "Microsoft.UI.Xaml.GridUnitType";
            _typeNameTable[114] = "Microsoft.UI.Xaml.Controls.ProgressBar";
            _typeNameTable[115] = "Microsoft.UI.Xaml.Controls.Primitives.RangeBase";
            _typeNameTable[116] = "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings";
            _typeNameTable[117] = "Microsoft.UI.Xaml.Controls.SelectorBar";
            _typeNameTable[118] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.SelectorBarItem>";
            _typeNameTable[119] = "Microsoft.UI.Xaml.Controls.SelectorBarItem";
            _typeNameTable[120] = "Microsoft.UI.Xaml.Controls.ItemContainer";
            _typeNameTable[121] = "Microsoft.UI.Xaml.UIElement";
            _typeNameTable[122] = "Microsoft.UI.Xaml.Controls.IconElement";
            _typeTable = new global::System.Type[123];
            _typeTable[0] = typeof(global::GardaBex.UI.Account.AccountView);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[2] = typeof(global::GardaBex.UI.Account.AccountViewModel);
            _typeTable[3] = typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject);
            _typeTable[4] = typeof(global::System.Object);
            _typeTable[5] = typeof(global::GardaBex.UI.Account.SubscriptionViewModel);
            _typeTable[6] = typeof(global::GardaBex.UI.Account.AccountDialog);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Controls.ContentDialog);
            _typeTable[8] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[9] = typeof(global::GardaBex.UI.Account.SubscriptionView);
            _typeTable[10] = typeof(global::GardaBex.UI.Lock.SoftWarnBanner);
            _typeTable[11] = typeof(global::GardaBex.UI.Lock.SoftWarnBannerViewModel);
            _typeTable[12] = typeof(global::GardaBex.UI.Board.Sidebar);
            _typeTable[13] = typeof(global::GardaBex.UI.Focus.FocusSurface);
            _typeTable[14] = typeof(global::GardaBex.UI.Updates.WhatsNewPage);
            _typeTable[15] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[16] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[17] = typeof(global::System.Boolean);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[19] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[20] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[21] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[22] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[23] = typeof(global::System.String);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[25] = typeof(global::System.Enum);
            _typeTable[26] = typeof(global::System.ValueType);
            _typeTable[27] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[28] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[29] = typeof(global::GardaBex.UI.Controls.QuotaMeter);
            _typeTable[30] = typeof(global::System.Double);
            _typeTable[31] = typeof(global::GardaBex.UI.Board.BoardSurface);
            _typeTable[32] = typeof(global::GardaBex.UI.Board.BoardViewModel);
            _typeTable[33] = typeof(global::GardaBex.UI.Board.ChangeWorkingDirectoryDialog);
            _typeTable[34] = typeof(global::GardaBex.UI.Board.ChangeWorkingDirectoryDialogViewModel);
            _typeTable[35] = typeof(global::GardaBex.UI.Board.CreateWorktreeDialog);
            _typeTable[36] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBox);
            _typeTable[37] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode);
            _typeTable[38] = typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2);
            _typeTable[39] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase);
            _typeTable[40] = typeof(global::Microsoft.UI.Xaml.Media.SolidColorBrush);
            _typeTable[41] = typeof(global::Microsoft.UI.Xaml.TextReadingOrder);
            _typeTable[42] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode);
            _typeTable[43] = typeof(global::Microsoft.UI.Xaml.Controls.RadioButtons);
            _typeTable[44] = typeof(global::System.Collections.Generic.IList<global::System.Object>);
            _typeTable[45] = typeof(global::System.Int32);
            _typeTable[46] = typeof(global::GardaBex.UI.Board.CustomizeTerminalDialog);
            _typeTable[47] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[48] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[49] = typeof(global::GardaBex.UI.Board.NewSessionSurface);
            _typeTable[50] = typeof(global::GardaBex.UI.Board.NewSessionViewModel);
            _typeTable[51] = typeof(global::GardaBex.UI.Board.StatusToBrushConverter);
            _typeTable[52] = typeof(global::GardaBex.UI.Converters.HexToBrushConverter);
            _typeTable[53] = typeof(global::Microsoft.UI.Xaml.Controls.ListViewItem);
            _typeTable[54] = typeof(global::Microsoft.UI.Xaml.Controls.WebView2);
            _typeTable[55] = typeof(global::Microsoft.UI.Xaml.FrameworkElement);
            _typeTable[56] = typeof(global::Microsoft.Web.WebView2.Core.CoreWebView2);
            _typeTable[57] = typeof(global::Windows.UI.Color);
            _typeTable[58] = typeof(global::System.Uri);
            _typeTable[59] = typeof(global::GardaBex.UI.Board.SkinCard);
            _typeTable[60] = typeof(global::GardaBex.Skins.LoadedSkin);
            _typeTable[61] = typeof(global::GardaBex.UI.Board.SessionCardViewModel);
            _typeTable[62] = typeof(global::GardaBex.UI.Board.SwitchBranchDialog);
            _typeTable[63] = typeof(global::GardaBex.UI.Board.SwitchBranchDialogViewModel);
            _typeTable[64] = typeof(global::Microsoft.UI.Xaml.Controls.Expander);
            _typeTable[65] = typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection);
            _typeTable[66] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[67] = typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings);
            _typeTable[68] = typeof(global::GardaBex.UI.Board.WorktreeManager.WorktreeManagerDialog);
            _typeTable[69] = typeof(global::GardaBex.UI.Board.WorktreeManager.WorktreeManagerViewModel);
            _typeTable[70] = typeof(global::GardaBex.UI.ChangeView.ChangesPanel);
            _typeTable[71] = typeof(global::GardaBex.UI.Diagnostics.DiagnosticConsentDialog);
            _typeTable[72] = typeof(global::Microsoft.UI.Xaml.Controls.TreeView);
            _typeTable[73] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewSelectionMode);
            _typeTable[74] = typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector);
            _typeTable[75] = typeof(global::Microsoft.UI.Xaml.Media.Animation.TransitionCollection);
            _typeTable[76] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
            _typeTable[77] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[78] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewItem);
            _typeTable[79] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[80] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings);
            _typeTable[81] = typeof(global::GardaBex.UI.Files.FileTreePanel);
            _typeTable[82] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::GardaBex.UI.Files.FileTreeItem>);
            _typeTable[83] = typeof(global::System.Collections.ObjectModel.Collection<global::GardaBex.UI.Files.FileTreeItem>);
            _typeTable[84] = typeof(global::GardaBex.UI.Files.FileTreeItem);
            _typeTable[85] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::GardaBex.UI.Files.WorkspaceFile>);
            _typeTable[86] = typeof(global::System.Collections.ObjectModel.Collection<global::GardaBex.UI.Files.WorkspaceFile>);
            _typeTable[87] = typeof(global::GardaBex.UI.Files.WorkspaceFile);
            _typeTable[88] = typeof(global::System.Action<global::System.String>);
            _typeTable[89] = typeof(global::System.MulticastDelegate);
            _typeTable[90] = typeof(global::System.Delegate);
            _typeTable[91] = typeof(global::Microsoft.UI.Xaml.Controls.TabView);
            _typeTable[92] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode);
            _typeTable[93] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewWidthMode);
            _typeTable[94] = typeof(global::GardaBex.UI.Focus.ShellCommandsPanel);
            _typeTable[95] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewItem);
            _typeTable[96] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings);
            _typeTable[97] = typeof(global::GardaBex.UI.Converters.SavedCommandLabelConverter);
            _typeTable[98] = typeof(global::GardaBex.UI.MainWindow);
            _typeTable[99] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[100] = typeof(global::GardaBex.UI.Board.SettingsDialog);
            _typeTable[101] = typeof(global::System.Int64);
            _typeTable[102] = typeof(global::System.Nullable<global::System.Double>);
            _typeTable[103] = typeof(global::GardaBex.UI.Board.SoundsSectionViewModel);
            _typeTable[104] = typeof(global::GardaBex.UI.Controls.NullToCollapsedConverter);
            _typeTable[105] = typeof(global::GardaBex.UI.Controls.BoolToVisibilityConverter);
            _typeTable[106] = typeof(global::GardaBex.UI.Controls.StringToVisibilityConverter);
            _typeTable[107] = typeof(global::GardaBex.UI.Controls.IntPositiveToVisibilityConverter);
            _typeTable[108] = typeof(global::GardaBex.UI.Controls.BoolToRowOpacityConverter);
            _typeTable[109] = typeof(global::GardaBex.UI.Board.BrushKeyToBrushConverter);
            _typeTable[110] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[111] = typeof(global::Microsoft.UI.Xaml.Thickness);
            _typeTable[112] = typeof(global::Microsoft.UI.Xaml.GridLength);
            _typeTable[113] = typeof(global::Microsoft.UI.Xaml.GridUnitType);
            _typeTable[114] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar);
            _typeTable[115] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase);
            _typeTable[116] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings);
            _typeTable[117] = typeof(global::Microsoft.UI.Xaml.Controls.SelectorBar);
            _typeTable[118] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.SelectorBarItem>);
            _typeTable[119] = typeof(global::Microsoft.UI.Xaml.Controls.SelectorBarItem);
            _typeTable[120] = typeof(global::Microsoft.UI.Xaml.Controls.ItemContainer);
            _typeTable[121] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[122] = typeof(global::Microsoft.UI.Xaml.Controls.IconElement);
        }

        int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeNameTable.Length; i++)
            {
                if (string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        int LookupTypeIndexByType(global::System.Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }

        object Activate_0_AccountView() { return new global::GardaBex.UI.Account.AccountView(); }
        object Activate_6_AccountDialog() { return new global::GardaBex.UI.Account.AccountDialog(); }
        object Activate_9_SubscriptionView() { return new global::GardaBex.UI.Account.SubscriptionView(); }
        object Activate_10_SoftWarnBanner() { return new global::GardaBex.UI.Lock.SoftWarnBanner(); }
        object Activate_12_Sidebar() { return new global::GardaBex.UI.Board.Sidebar(); }
        object Activate_13_FocusSurface() { return new global::GardaBex.UI.Focus.FocusSurface(); }
        object Activate_14_WhatsNewPage() { return new global::GardaBex.UI.Updates.WhatsNewPage(); }
        object Activate_15_InfoBar() { return new global::Microsoft.UI.Xaml.Controls.InfoBar(); }
        object Activate_27_InfoBarTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings(); }
        object Activate_29_QuotaMeter() { return new global::GardaBex.UI.Controls.QuotaMeter(); }
        object Activate_31_BoardSurface() { return new global::GardaBex.UI.Board.BoardSurface(); }
        object Activate_36_NumberBox() { return new global::Microsoft.UI.Xaml.Controls.NumberBox(); }
        object Activate_43_RadioButtons() { return new global::Microsoft.UI.Xaml.Controls.RadioButtons(); }
        object Activate_47_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
        object Activate_49_NewSessionSurface() { return new global::GardaBex.UI.Board.NewSessionSurface(); }
        object Activate_51_StatusToBrushConverter() { return new global::GardaBex.UI.Board.StatusToBrushConverter(); }
        object Activate_52_HexToBrushConverter() { return new global::GardaBex.UI.Converters.HexToBrushConverter(); }
        object Activate_54_WebView2() { return new global::Microsoft.UI.Xaml.Controls.WebView2(); }
        object Activate_64_Expander() { return new global::Microsoft.UI.Xaml.Controls.Expander(); }
        object Activate_70_ChangesPanel() { return new global::GardaBex.UI.ChangeView.ChangesPanel(); }
        object Activate_71_DiagnosticConsentDialog() { return new global::GardaBex.UI.Diagnostics.DiagnosticConsentDialog(); }
        object Activate_72_TreeView() { return new global::Microsoft.UI.Xaml.Controls.TreeView(); }
        object Activate_77_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }
        object Activate_78_TreeViewItem() { return new global::Microsoft.UI.Xaml.Controls.TreeViewItem(); }
        object Activate_80_TreeViewItemTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings(); }
        object Activate_81_FileTreePanel() { return new global::GardaBex.UI.Files.FileTreePanel(); }
        object Activate_82_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::GardaBex.UI.Files.FileTreeItem>(); }
        object Activate_83_Collection() { return new global::System.Collections.ObjectModel.Collection<global::GardaBex.UI.Files.FileTreeItem>(); }
        object Activate_84_FileTreeItem() { return new global::GardaBex.UI.Files.FileTreeItem(); }
        object Activate_85_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::GardaBex.UI.Files.WorkspaceFile>(); }
        object Activate_86_Collection() { return new global::System.Collections.ObjectModel.Collection<global::GardaBex.UI.Files.WorkspaceFile>(); }
        object Activate_87_WorkspaceFile() { return new global::GardaBex.UI.Files.WorkspaceFile(); }
        object Activate_91_TabView() { return new global::Microsoft.UI.Xaml.Controls.TabView(); }
        object Activate_94_ShellCommandsPanel() { return new global::GardaBex.UI.Focus.ShellCommandsPanel(); }
        object Activate_95_TabViewItem() { return new global::Microsoft.UI.Xaml.Controls.TabViewItem(); }
        object Activate_96_TabViewItemTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings(); }
        object Activate_97_SavedCommandLabelConverter() { return new global::GardaBex.UI.Converters.SavedCommandLabelConverter(); }
        object Activate_103_SoundsSectionViewModel() { return new global::GardaBex.UI.Board.SoundsSectionViewModel(); }
        object Activate_104_NullToCollapsedConverter() { return new global::GardaBex.UI.Controls.NullToCollapsedConverter(); }
        object Activate_105_BoolToVisibilityConverter() { return new global::GardaBex.UI.Controls.BoolToVisibilityConverter(); }
        object Activate_106_StringToVisibilityConverter() { return new global::GardaBex.UI.Controls.StringToVisibilityConverter(); }
        object Activate_107_IntPositiveToVisibilityConverter() { return new global::GardaBex.UI.Controls.IntPositiveToVisibilityConverter(); }
        object Activate_108_BoolToRowOpacityConverter() { return new global::GardaBex.UI.Controls.BoolToRowOpacityConverter(); }
        object Activate_109_BrushKeyToBrushConverter() { return new global::GardaBex.UI.Board.BrushKeyToBrushConverter(); }
    }
}
