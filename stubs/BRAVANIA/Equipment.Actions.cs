// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Equipment.Capabilities;

namespace BRAVANIA.Equipment.Actions;

public readonly record struct EquipmentActionKey(string Value)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Value);
}

public enum EquipmentActionState { Unbound, Bound }

public sealed record EquipmentActionBinding(EquipmentActionKey ActionKey, EquipmentActionState State = EquipmentActionState.Bound);

/// <summary>A named station action; ExecuteAsync runs the delegate given at construction.</summary>
public sealed class EquipmentAction(
    EquipmentActionKey key,
    string name,
    Type? argsType,
    Func<object?, CancellationToken, ValueTask<EqpCommandResult>> execute)
{
    public EquipmentActionKey Key { get; } = key.IsEmpty ? throw new ArgumentException("设备动作键不能为空。", nameof(key)) : key;
    public string Name { get; } = name;
    public Type? ArgsType { get; } = argsType;

    public ValueTask<EqpCommandResult> ExecuteAsync(object? args, CancellationToken ct)
    {
        if (ArgsType is not null && !ArgsType.IsInstanceOfType(args))
            throw new ArgumentException($"动作 {Key.Value} 需要 {ArgsType.Name} 类型的参数。", nameof(args));
        return execute(args, ct);
    }
}

/// <summary>Immutable set of actions, unique by key.</summary>
public sealed class EquipmentActionSet : IReadOnlyCollection<EquipmentAction>
{
    private readonly List<EquipmentAction> _actions = [];

    public EquipmentActionSet(IEnumerable<EquipmentAction> actions)
    {
        var keys = new HashSet<EquipmentActionKey>();
        foreach (var action in actions)
        {
            if (!keys.Add(action.Key))
                throw new ArgumentException($"设备动作 {action.Key.Value} 重复。", nameof(actions));
            _actions.Add(action);
        }
    }

    public static EquipmentActionSet Empty { get; } = new([]);

    public int Count => _actions.Count;
    public IEnumerator<EquipmentAction> GetEnumerator() => _actions.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public interface IEquipmentActionBindingStore
{
    IReadOnlyDictionary<EquipmentActionKey, EquipmentActionBinding> GetBindings(string equipment);
    bool TryGetBinding(string equipment, EquipmentActionKey actionKey, out EquipmentActionBinding? binding);
    void ReplaceAll(IReadOnlyDictionary<string, IReadOnlyDictionary<EquipmentActionKey, EquipmentActionBinding>> snapshot);
    bool TryAddMissing(string equipment, EquipmentActionKey actionKey, EquipmentActionBinding binding);
    void SetState(string equipment, EquipmentActionKey actionKey, EquipmentActionState state);
}

public interface IEquipmentActionHost
{
    string ActionOwner { get; }
    object? ActionImplementation { get; }
    void BindActionImplementation(object implementation);
    EquipmentActionSet Actions { get; }
    void ReplaceActions(EquipmentActionSet actions);
}
