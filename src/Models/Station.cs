/*
 * Middle node of the equipment tree: a station that owns a mutable module list and holds its
 * parent equipment and its state machine. It also acts as an action host whose owner path is its
 * own Key. An action implementation object can be bound to it once, and its action set can be
 * swapped as a whole. Both of these are read without locks, the implementation through
 * Volatile.Read and compare-exchange and the set through a volatile field.
 */
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Equipment.States;
using System.Threading;

namespace Plugin.Platform.Equipment.Models;

/// <summary>
/// 工站。
/// </summary>
public sealed class Station : IStation, IEquipmentActionHost
{
    /// <summary>
    /// Null until the first successful BindActionImplementation; after that it never changes.
    /// </summary>
    private object? _actionImplementation;
    /// <summary>
    /// Starts as EquipmentActionSet.Empty so Actions never returns null; ReplaceActions swaps the
    /// whole reference.
    /// </summary>
    private volatile EquipmentActionSet _actions = EquipmentActionSet.Empty;

    /// <summary>
    /// 创建工站。
    /// </summary>
    public Station(string id, string key, string name, IEquipment equipment, IStateMachine<EquipmentState> stateMachine)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Key = key ?? throw new ArgumentNullException(nameof(key));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Equipment = equipment ?? throw new ArgumentNullException(nameof(equipment));
        StateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        Modules = new List<IModule>();
    }

    /// <inheritdoc />
    public string Id { get; }

    /// <inheritdoc />
    public string Key { get; }

    /// <inheritdoc />
    public string Path => Key;

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public List<IModule> Modules { get; }

    /// <summary>
    /// Read-only view of the same list, so modules added through the public List are visible
    /// through IStation.Modules.
    /// </summary>
    IReadOnlyList<IModule> IStation.Modules => Modules;

    /// <inheritdoc />
    public IEquipment Equipment { get; }

    /// <inheritdoc />
    public IStateMachine<EquipmentState> StateMachine { get; }

    /// <summary>
    /// 获取动作所有者路径。
    /// </summary>
    public string ActionOwner => Path;

    /// <summary>
    /// 获取已绑定动作实现对象。
    /// </summary>
    public object? ActionImplementation => Volatile.Read(ref _actionImplementation);

    /// <summary>
    /// 绑定动作实现对象。
    /// </summary>
    public void BindActionImplementation(object implementation)
    {
        ArgumentNullException.ThrowIfNull(implementation);
        // Stores the implementation only while the slot is still null and returns what was there
        // before, so of two racing binds only one can win.
        var previous = Interlocked.CompareExchange(ref _actionImplementation, implementation, null);
        // Rebinding the same object is a no-op, while a different object throws: binding A then A
        // succeeds, binding A then B throws.
        if (previous is not null && !ReferenceEquals(previous, implementation))
            throw new InvalidOperationException($"工站 {Key} 已绑定动作实现，不能在同一设备树中更换运行对象。");
    }

    /// <summary>
    /// 获取当前工站动作清单。
    /// </summary>
    public EquipmentActionSet Actions => _actions;

    /// <summary>
    /// 替换动作清单。
    /// </summary>
    public void ReplaceActions(EquipmentActionSet actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        // A single volatile write, so a reader of Actions gets either the old set or the new one.
        _actions = actions;
    }
}
