/*
 * Leaf node of the equipment tree, holding a key, its parent station, a state machine and a list
 * of part references; every constructor argument must be non-null. Path is not stored but rebuilt
 * on each read as the station's path, a dot and the module key. For example, key "Z" under a
 * station whose Path is "A" gives "A.Z".
 */
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Equipment.States;

namespace Plugin.Platform.Equipment.Models;

/// <summary>
/// 模组（可持有料片绑定）。
/// </summary>
public sealed class Module : IModule
{
    /// <summary>
    /// 创建模组。
    /// </summary>
    public Module(string id, string key, string name, IStation station, IStateMachine<EquipmentState> stateMachine, IReadOnlyList<PartReference> partRoots)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Key = key ?? throw new ArgumentNullException(nameof(key));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Station = station ?? throw new ArgumentNullException(nameof(station));
        StateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        // The part list is kept as the reference passed in, and an empty list is accepted; only
        // null is rejected.
        PartRoots = partRoots ?? throw new ArgumentNullException(nameof(partRoots));
    }

    /// <inheritdoc />
    public string Id { get; }

    /// <inheritdoc />
    public string Key { get; }

    /// <inheritdoc />
    public string Path => $"{Station.Path}.{Key}";

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public IReadOnlyList<PartReference> PartRoots { get; }

    /// <inheritdoc />
    public IStation Station { get; }

    /// <inheritdoc />
    public IStateMachine<EquipmentState> StateMachine { get; }
}
