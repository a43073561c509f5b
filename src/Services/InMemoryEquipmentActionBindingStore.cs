/*
 * Keeps equipment action bindings in memory, keyed by equipment name and then action key, with
 * every access to the map guarded by one lock. Reads return a copy of the inner dictionary.
 * ReplaceAll checks and copies the whole snapshot before taking the lock, so bad input throws
 * without changing the stored bindings. TryAddMissing only fills gaps and never overwrites, and
 * SetState only changes bindings that already exist.
 */
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

[Singleton<IEquipmentActionBindingStore>]
public sealed class InMemoryEquipmentActionBindingStore : IEquipmentActionBindingStore
{
    private readonly object _sync = new();
    /// <summary>
    /// The outer dictionary uses the default string comparer, so equipment names match
    /// case-sensitively.
    /// </summary>
    private readonly Dictionary<string, Dictionary<EquipmentActionKey, EquipmentActionBinding>> _bindings = new();

    public IReadOnlyDictionary<EquipmentActionKey, EquipmentActionBinding> GetBindings(string equipment)
    {
        lock (_sync)
        {
            // A new dictionary is returned so that callers cannot change stored bindings or see
            // later changes.
            return _bindings.TryGetValue(equipment, out var bindings) && bindings.Count > 0
                ? new Dictionary<EquipmentActionKey, EquipmentActionBinding>(bindings)
                : new Dictionary<EquipmentActionKey, EquipmentActionBinding>();
        }
    }

    public bool TryGetBinding(string equipment, EquipmentActionKey actionKey, out EquipmentActionBinding? binding)
    {
        // An empty action key throws ArgumentException before the lock is taken.
        EnsureActionKey(actionKey);
        lock (_sync)
        {
            if (_bindings.TryGetValue(equipment, out var bindings) &&
                bindings.TryGetValue(actionKey, out var value) &&
                value is not null)
            {
                binding = value;
                return true;
            }
        }

        binding = null;
        return false;
    }

    public void ReplaceAll(IReadOnlyDictionary<string, IReadOnlyDictionary<EquipmentActionKey, EquipmentActionBinding>> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The new map is built outside the lock, so a null binding or empty key throws while the
        // current bindings are still in place.
        var normalized = new Dictionary<string, Dictionary<EquipmentActionKey, EquipmentActionBinding>>();
        foreach (var (equipment, bindings) in snapshot)
        {
            ArgumentNullException.ThrowIfNull(bindings);
            var target = new Dictionary<EquipmentActionKey, EquipmentActionBinding>();
            foreach (var (actionKey, binding) in bindings)
            {
                EnsureActionKey(actionKey);
                ArgumentNullException.ThrowIfNull(binding);
                target[actionKey] = binding;
            }
            // Equipment entries with no bindings are dropped, which GetBindings treats the same as
            // an unknown name.
            if (target.Count > 0)
                normalized[equipment] = target;
        }

        lock (_sync)
        {
            // Clear and refill happen under one lock, so readers see either the old set or the new
            // one and never a mix.
            _bindings.Clear();
            foreach (var (equipment, bindings) in normalized)
                _bindings[equipment] = bindings;
        }
    }

    public bool TryAddMissing(string equipment, EquipmentActionKey actionKey, EquipmentActionBinding binding)
    {
        EnsureActionKey(actionKey);
        ArgumentNullException.ThrowIfNull(binding);
        lock (_sync)
        {
            if (!_bindings.TryGetValue(equipment, out var bindings))
            {
                bindings = [];
                _bindings[equipment] = bindings;
            }
            // An existing binding wins, and the caller learns of the clash from the false result.
            if (bindings.ContainsKey(actionKey))
                return false;
            bindings[actionKey] = binding;
            return true;
        }
    }

    public void SetState(string equipment, EquipmentActionKey actionKey, EquipmentActionState state)
    {
        EnsureActionKey(actionKey);
        lock (_sync)
        {
            if (!_bindings.TryGetValue(equipment, out var bindings) ||
                !bindings.TryGetValue(actionKey, out var binding) ||
                binding is null)
                return;
            // The `with` expression stores a copy that differs only in State; an unknown equipment
            // or action is ignored without an error.
            bindings[actionKey] = binding with { State = state };
        }
    }

    private static void EnsureActionKey(EquipmentActionKey actionKey)
    {
        if (actionKey.IsEmpty)
            throw new ArgumentException("设备动作键不能为空。", nameof(actionKey));
    }
}
