// Stand-in for a BRAVANIA platform service (endpoint directory) used by the example host and the tests.
using System.Collections.Concurrent;
using BRAVANIA.Core.Hardware;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Motion.Abstractions;

namespace BRAVANIA.Host;

/// <summary>
/// Resolves card keys through the simulated runtime and <c>ivk:Sim:{name}</c> keys through the plug-in's
/// simulation resolver (one endpoint per key, created on first use).
/// </summary>
public sealed class SimulatedEndpointDirectory(SimulatedMotionRuntime runtime, Func<HardwareResourceKeyKind, string, object?> simResolver)
    : IEndpointDirectory
{
    private const string SimPrefix = "ivk:Sim:";
    private readonly ConcurrentDictionary<string, object> _sim = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<EndpointDirectoryEntry> Entries
        => runtime.Channels.Select(c => new EndpointDirectoryEntry(c.Handle.Key, c.Handle.Name, c.Kind)).ToArray();

    public IDigitalInput Di(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        key = key.Trim();
        if (!key.StartsWith(SimPrefix, StringComparison.OrdinalIgnoreCase))
            return runtime.GetDigitalInput(key);
        var endpoint = _sim.GetOrAdd(key, k => simResolver(HardwareResourceKeyKind.DigitalInput, k[SimPrefix.Length..])
            ?? throw new InvalidOperationException($"未找到仿真端点 '{k}'。"));
        return endpoint as IDigitalInput ?? throw new InvalidOperationException($"仿真端点 '{key}' 不是数字输入。");
    }
}
