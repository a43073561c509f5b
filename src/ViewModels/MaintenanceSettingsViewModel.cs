using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Platform.Equipment.ViewModels;

/// <summary>
/// Data context of MaintenanceSettingsView; the page shows no bound content yet.
/// </summary>
public sealed class MaintenanceSettingsViewModel : ObservableObject
{
}
