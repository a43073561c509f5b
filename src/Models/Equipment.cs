/*
 * Root of the equipment tree, holding an id, a name, a state machine and a station list that
 * starts empty; a null id, name or state machine throws at construction.
 */
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Equipment.States;

namespace Plugin.Platform.Equipment.Models;

/// <summary>
/// 设备（Platform 派生类，可按需扩展 IO 路由等字段）。
/// </summary>
public sealed class Equipment : IEquipment
{
    /// <summary>
    /// 创建设备。
    /// </summary>
    public Equipment(string id, string name, IStateMachine<EquipmentState> stateMachine)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        StateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        Stations = new List<IStation>();
    }

    /// <inheritdoc />
    public string Id { get; }

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public List<IStation> Stations { get; }

    /// <summary>
    /// The interface exposes the same list object as read-only, so stations added through the
    /// public List property also appear through IEquipment.Stations.
    /// </summary>
    IReadOnlyList<IStation> IEquipment.Stations => Stations;

    /// <inheritdoc />
    public IStateMachine<EquipmentState> StateMachine { get; }
}
