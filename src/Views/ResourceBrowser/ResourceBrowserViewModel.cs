/*
 * Builds a browse tree for the equipment: one root node for the whole machine, then its stations,
 * each station's modules, each module's root parts, and under every part first its ports and then
 * its child parts, nested as deep as the children go. Each node carries its kind, display name and
 * a path, and raises change notifications for IsExpanded and IsSelected so a bound tree view can
 * follow them. Double-clicking a node makes it the browser's SelectedNode and opens it.
 */
using System.Collections.ObjectModel;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.UI.Foundation.Mvvm;
using Plugin.Platform.Equipment.Services;

namespace Plugin.Platform.Equipment.Views.ResourceBrowser;

/// <summary>资源浏览树的一个节点。</summary>
public sealed class ResourceNodeViewModel : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;

    public ResourceNodeViewModel(ResourceBrowserNodeKind kind, string name, string path)
    {
        Kind = kind;
        Name = name;
        Path = path;
    }

    public ResourceBrowserNodeKind Kind { get; }
    public string Name { get; }
    /// <summary>Dotted path of the resource: station key, module path, part path or part path plus port name.</summary>
    public string Path { get; }
    public ObservableCollection<ResourceNodeViewModel> Children { get; } = [];
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}

/// <summary>资源浏览器：整机、工站、模组、部件与端口组成的设备树。</summary>
public sealed class ResourceBrowserViewModel : ObservableObject
{
    private ResourceNodeViewModel? _selectedNode;

    /// <summary>
    /// The tree is built once from the equipment as it stands; before the equipment system is
    /// initialized it stays empty.
    /// </summary>
    public ResourceBrowserViewModel(IEquipmentSystem equipment)
    {
        ArgumentNullException.ThrowIfNull(equipment);
        if (!equipment.IsInitialized)
            return;

        IEquipment root = equipment.Equipment;
        // The root node's Path holds the equipment Id, whereas station, module and part nodes hold
        // their own Path. Only the root starts expanded, so the stations show at once.
        var rootNode = new ResourceNodeViewModel(ResourceBrowserNodeKind.Equipment, root.Name, root.Id) { IsExpanded = true };
        foreach (IStation station in root.Stations)
        {
            var stationNode = new ResourceNodeViewModel(ResourceBrowserNodeKind.Station, station.Name, station.Path);
            foreach (IModule module in station.Modules)
            {
                var moduleNode = new ResourceNodeViewModel(ResourceBrowserNodeKind.Module, module.Name, module.Path);
                // A root whose part failed to build is left out of the tree.
                foreach (PartReference partRoot in module.PartRoots)
                {
                    // A lookup that reports success but gives a null part is skipped just like a
                    // failed one.
                    if (equipment.TryGetPart(partRoot.Path, out IPart? part) && part is not null)
                        moduleNode.Children.Add(CreatePartNode(part));
                }
                stationNode.Children.Add(moduleNode);
            }
            rootNode.Children.Add(stationNode);
        }
        EquipmentTree.Add(rootNode);
    }

    public ObservableCollection<ResourceNodeViewModel> EquipmentTree { get; } = [];

    public ResourceNodeViewModel? SelectedNode { get => _selectedNode; set => SetProperty(ref _selectedNode, value); }

    public void OnNodeDoubleClick(ResourceNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // The node becomes SelectedNode and sets its own IsSelected and IsExpanded flags, so a
        // bound tree both highlights it and opens it. A null node throws before anything changes.
        SelectedNode = node;
        node.IsSelected = true;
        node.IsExpanded = true;
    }

    /// <summary>A part lists its hardware ports first, then its child parts.</summary>
    private static ResourceNodeViewModel CreatePartNode(IPart part)
    {
        var node = new ResourceNodeViewModel(ResourceBrowserNodeKind.Part, part.DisplayName, part.Path);
        // Ports come from the part's runtime type, so every part of one type lists the same port
        // names. A port's path is the part path plus a dot and the port name: part path "A.B" with
        // port "Out" gives "A.B.Out".
        foreach (PartPortDefinition port in PartPortMetadata.GetDefinitions(part.GetType()))
            node.Children.Add(new ResourceNodeViewModel(ResourceBrowserNodeKind.Port, port.Name, part.Path + "." + port.Name));
        // Only a PartBase exposes children. Any other IPart becomes a node that holds just its
        // ports.
        if (part is PartBase partBase)
        {
            foreach (PartBase child in partBase.Children)
                node.Children.Add(CreatePartNode(child));
        }
        return node;
    }
}
