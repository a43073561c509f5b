using System.Windows;
using System.Windows.Controls;
using Plugin.Platform.Equipment.ViewModels;
using BRAVANIA.Shared;
using BRAVANIA.Shared.Services;
using BRAVANIA.UI.Foundation.Services;
using BRAVANIA.Variable.Shared.ViewModels;

namespace Plugin.Platform.Equipment.Views;
