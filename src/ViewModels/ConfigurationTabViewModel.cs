using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BRAVANIA.Shared;
using BRAVANIA.UI.Foundation.Services;
using BRAVANIA.UI.Foundation.ViewModels;

namespace Plugin.Platform.Equipment.ViewModels;
