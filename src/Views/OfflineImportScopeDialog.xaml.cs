/*
 * Asks which parts of an offline engineering import to apply and exposes them as a combined flags
 * value. Import will not close the dialog until at least one box is checked.
 */
using System.Windows;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.UI.Foundation;

namespace Plugin.Platform.Equipment.Views;

/// <summary>离线导入范围选择窗口。导入不再是全有或全无：
/// 调用方可以只替换板卡资源、仅替换设备拓扑或仅替换监控规则。</summary>
public partial class OfflineImportScopeDialog : ThemedWindow
{
    public OfflineImportScopeDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Recomputed on each read from the three check boxes; an indeterminate or unchecked box
    /// contributes nothing, so all unchecked yields None.
    /// </summary>
    public OfflineEngineeringImportScope SelectedScope
    {
        get
        {
            OfflineEngineeringImportScope scope = OfflineEngineeringImportScope.None;
            if (BoardResourcesCheckBox.IsChecked == true)
                scope |= OfflineEngineeringImportScope.BoardResources;
            if (EquipmentTopologyCheckBox.IsChecked == true)
                scope |= OfflineEngineeringImportScope.EquipmentTopology;
            if (MonitorRulesCheckBox.IsChecked == true)
                scope |= OfflineEngineeringImportScope.MonitorRules;
            return scope;
        }
    }

    private void OnSelectionChanged(object sender, RoutedEventArgs e)
    {
        // The null check guards calls that arrive before the hint element is assigned; any change
        // hides the hint again.
        if (SelectionRequiredText is not null)
            SelectionRequiredText.Visibility = Visibility.Collapsed;
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        if (SelectedScope == OfflineEngineeringImportScope.None)
        {
            SelectionRequiredText.Visibility = Visibility.Visible;
            return;
        }

        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
