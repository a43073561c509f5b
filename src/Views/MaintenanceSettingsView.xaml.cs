/*
 * Hosts the maintenance settings UI: the parameterless constructor leaves DataContext unset, while
 * the other binds the given view model.
 */
using System.Windows.Controls;
using Plugin.Platform.Equipment.ViewModels;
using BRAVANIA.UI.Foundation;

namespace Plugin.Platform.Equipment.Views;

/// <summary>工程设置只管理硬件资源描述库；运行时绑定仍由部件与变量语义管理。</summary>
public partial class MaintenanceSettingsView : ThemedUserControl
{
    public MaintenanceSettingsView()
    {
        InitializeComponent();
    }

    public MaintenanceSettingsView(MaintenanceSettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
