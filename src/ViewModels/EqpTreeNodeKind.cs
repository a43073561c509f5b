/*
 * Lists the four node kinds of the equipment tree: Equipment, Station, Module and Part.
 */
using System.Runtime.CompilerServices;
using Plugin.Platform.Equipment.CfgCenter;
using BRAVANIA.Equipment.Cfg;

namespace Plugin.Platform.Equipment.ViewModels;

public enum EqpTreeNodeKind
{
    Equipment,
    Station,
    Module,
    Part
}
