using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using BRAVANIA.Shared;
using BRAVANIA.Shared.Services;
using BRAVANIA.Shared.UI.Tree;
using BRAVANIA.Communication.Cfg;
using BRAVANIA.Communication.Contracts;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Flow.Cfg;
using BRAVANIA.Foundation.Contracts.Cfg;
using BRAVANIA.Motion.Cfg;
using BRAVANIA.UI.Foundation.Services;
using BRAVANIA.UI.Foundation.Views;
using BRAVANIA.Variable.Contracts;
using Plugin.Platform.Equipment.ViewModels;

namespace Plugin.Platform.Equipment.Views.ResourceBrowser;

// ── Node Kind ───────────────────

public enum ResourceBrowserNodeKind
{
    /// <summary>
    /// Folder is a grouping node, kept apart from the resource kinds that follow.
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

    /// <summary>
    /// Part and Port come after the main resource kinds; appending keeps the numeric values of
    /// earlier members unchanged.
    /// </summary>
    Part,
    Port
}
