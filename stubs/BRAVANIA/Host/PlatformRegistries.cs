// Stand-in for the BRAVANIA platform's registries: part types, drivers and hardware usage counters, held in memory.
using System.Diagnostics.CodeAnalysis;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Maintenance;
using BRAVANIA.Equipment.Parts;

namespace BRAVANIA.Host;

/// <summary>Part types of every provider, keyed case-insensitively; for a key declared twice the first provider wins.</summary>
public sealed class PartTypeRegistry : IPartTypeRegistry
{
    private readonly Dictionary<string, PartTypeDescriptor> _types = new(StringComparer.OrdinalIgnoreCase);

    public PartTypeRegistry(IEnumerable<IPartTypeProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        foreach (var descriptor in providers.SelectMany(provider => provider.PartTypes))
            if (!string.IsNullOrWhiteSpace(descriptor.TypeKey)) _types.TryAdd(descriptor.TypeKey.Trim(), descriptor);
    }

    public IReadOnlyCollection<string> TypeKeys => _types.Keys;

    public bool TryGet(string typeKey, [MaybeNullWhen(false)] out PartTypeDescriptor descriptor)
    {
        descriptor = null;
        return !string.IsNullOrWhiteSpace(typeKey) && _types.TryGetValue(typeKey.Trim(), out descriptor);
    }
}

public sealed class DriverRegistry : IDriverRegistry
{
    private readonly List<(string Id, string Type, IDriver Driver)> _drivers = [];
    private readonly object _gate = new();

    public IEnumerable<IDriver> All { get { lock (_gate) return _drivers.Select(entry => entry.Driver).ToArray(); } }

    /// <summary>Adds a driver under an id (unique, case-insensitive) and a driver type.</summary>
    public void Add(string driverId, string driverType, IDriver driver)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(driverId);
        ArgumentException.ThrowIfNullOrWhiteSpace(driverType);
        ArgumentNullException.ThrowIfNull(driver);
        lock (_gate)
        {
            if (_drivers.Any(entry => string.Equals(entry.Id, driverId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Driver '{driverId}' is already registered.");
            _drivers.Add((driverId, driverType, driver));
        }
    }

    public T? Resolve<T>(string driverId) where T : class, IDriver
    {
        lock (_gate)
            return _drivers.FirstOrDefault(entry => string.Equals(entry.Id, driverId, StringComparison.OrdinalIgnoreCase)).Driver as T;
    }

    public IEnumerable<IDriver> GetByType(string driverType)
    {
        lock (_gate)
            return _drivers.Where(entry => string.Equals(entry.Type, driverType, StringComparison.OrdinalIgnoreCase)).Select(entry => entry.Driver).ToArray();
    }
}

/// <summary>Usage counter definitions by counter key; registering a key again replaces its definition.</summary>
public sealed class HardwareUsageRecorder : IHardwareUsageRecorder
{
    private readonly List<HardwareUsageCounterDefinition> _counters = [];
    private readonly object _gate = new();

    public IReadOnlyList<HardwareUsageCounterDefinition> Counters { get { lock (_gate) return _counters.ToArray(); } }

    public void Register(HardwareUsageCounterDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        lock (_gate)
        {
            var index = _counters.FindIndex(c => string.Equals(c.CounterKey, definition.CounterKey, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) _counters[index] = definition; else _counters.Add(definition);
        }
    }
}
