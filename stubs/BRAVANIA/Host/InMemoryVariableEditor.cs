// Stand-in for a BRAVANIA platform service (variable table) used by the example host and the tests.
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Host;

/// <summary>Variables in memory: Register adds a new path with its default value, Set changes a registered one.</summary>
public sealed class InMemoryVariableEditor : IVariableEditor
{
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _prefixes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, VariableDef> _definitions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);

    /// <summary>Prefix -> owner id, as registered.</summary>
    public IReadOnlyDictionary<string, string> Prefixes
    {
        get { lock (_gate) return new Dictionary<string, string>(_prefixes); }
    }

    /// <summary>Path -> current value, sorted by path.</summary>
    public IReadOnlyDictionary<string, object?> Values
    {
        get { lock (_gate) return new SortedDictionary<string, object?>(_values, StringComparer.Ordinal); }
    }

    public void RegisterPrefix(string prefix, string ownerId)
    {
        lock (_gate) _prefixes[prefix] = ownerId;
    }

    public VariableValue? Get(string path)
    {
        lock (_gate) return _values.TryGetValue(path, out var value) ? new VariableValue(value) : null;
    }

    public void Set(string path, object? value, WriteOrigin origin)
    {
        lock (_gate)
        {
            if (!_definitions.ContainsKey(path))
                throw new InvalidOperationException($"变量 '{path}' 未注册，无法写入（来源 {origin.Source}）。");
            _values[path] = value;
        }
    }

    public void Register(VariableDef definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        lock (_gate)
        {
            if (!_definitions.TryAdd(definition.Path, definition))
                throw new InvalidOperationException($"变量 '{definition.Path}' 已注册。");
            _values[definition.Path] = definition.DefaultValue;
        }
    }
}
