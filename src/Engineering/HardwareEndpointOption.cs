/*
 * Plain mutable settings object describing one hardware endpoint: its category, resource key and
 * display name, plus the card, module, indexes, wire address and network connection it maps to.
 * Every string starts empty and the two indexes and the port start as null.
 */
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Equipment.States;
using BRAVANIA.Flow.Abstractions;
using Plugin.Platform.Equipment.Services;
using System.Text.Json;
using System.Text.Json.Nodes;
using Plugin.Platform.Equipment.Models;
using EquipmentClass = Plugin.Platform.Equipment.Models.Equipment;
using Plugin.Platform.Equipment.StateFlows;

namespace Plugin.Platform.Equipment.Engineering;

/// <summary>
/// 硬件端点选项。
/// </summary>
internal sealed class HardwareEndpointOption
{
    /// <summary>
    /// 物理类别，与硬件包清单完全一致。
    /// </summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// 日志与操作员诊断路径使用的资源键。
    /// </summary>
    public string ResourceKey { get; set; } = string.Empty;

    /// <summary>
    /// 只读界面和清单中使用的名称。
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    public string CardKey { get; set; } = string.Empty;
    public string CardDisplayName { get; set; } = string.Empty;
    public string ModuleKey { get; set; } = string.Empty;
    public string ModuleAddress { get; set; } = string.Empty;
    /// <summary>
    /// LocalIndex and GlobalIndex are nullable, so an index that was never set stays distinct from
    /// index 0.
    /// </summary>
    public int? LocalIndex { get; set; }
    public int? GlobalIndex { get; set; }
    public string WireAddress { get; set; } = string.Empty;
    /// <summary>
    /// ConnectionAddress and ConnectionPort are independent: an empty address can sit with a set
    /// port, or the other way round.
    /// </summary>
    public string ConnectionAddress { get; set; } = string.Empty;
    public int? ConnectionPort { get; set; }
}
