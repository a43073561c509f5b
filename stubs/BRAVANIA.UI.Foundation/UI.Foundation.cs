// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using System.Windows;
using System.Windows.Controls;

namespace BRAVANIA.UI.Foundation;

/// <summary>Root of the plug-in's dialogs; the platform's theming is left out.</summary>
public class ThemedWindow : Window
{
}

/// <summary>Root of the plug-in's views; the platform's theming is left out.</summary>
public class ThemedUserControl : UserControl
{
}
