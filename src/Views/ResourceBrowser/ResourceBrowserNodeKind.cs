/*
 * Enumerates the kinds of node in the resource browser: folders, configuration items from
 * Equipment to Resource, and Part and Port.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using BRAVANIA.Equipment.Cfg;
using Plugin.Platform.Equipment.ViewModels;

namespace Plugin.Platform.Equipment.Views.ResourceBrowser;

public enum ResourceBrowserNodeKind
{
    /// <summary>
    /// As the first member, Folder has value 0 and is the default kind.
    /// </summary>
    Folder,

    Equipment,
    Station,
    Module,
    Component,
    Point,
    Recipe,
    Flow,
    Rule,
    Variable,
    Resource,

    Part,
    Port
}
