/*
 * Code-behind that forwards the tree's selection changes and double-clicks to the
 * ResourceBrowserViewModel in DataContext, and does nothing when the context is another type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRAVANIA.UI.Foundation;

namespace Plugin.Platform.Equipment.Views.ResourceBrowser;

/// <summary>
/// Resource Browser 主视图。
/// DataContext 为 ResourceBrowserViewModel。
/// </summary>
public partial class ResourceBrowserView : ThemedUserControl
{
    public ResourceBrowserView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// TreeView 选中项变更，同步到 ViewModel.SelectedNode。
    /// </summary>
    private void OnTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is ResourceBrowserViewModel vm)
        {
            // A cleared selection or a non-node item sets SelectedNode to null.
            vm.SelectedNode = e.NewValue as ResourceNodeViewModel;
        }
    }

    /// <summary>
    /// 双击 TreeView 节点。
    /// </summary>
    private void OnTreeMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ResourceBrowserViewModel vm) return;
        if (sender is not TreeView tree) return;
        // The double-click acts on the selected item, not on the element under the pointer.
        if (tree.SelectedItem is not ResourceNodeViewModel node) return;

        vm.OnNodeDoubleClick(node);
        // Handling the event stops it from routing further up the element tree.
        e.Handled = true;
    }
}
