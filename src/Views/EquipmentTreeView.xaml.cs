using System.Windows;
using System.Windows.Controls;
using Plugin.Platform.Equipment.ViewModels;

namespace Plugin.Platform.Equipment.Views;
