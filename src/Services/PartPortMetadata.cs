/*
 * Finds by reflection the hardware ports a part type exposes. Each public instance property whose
 * declared type is a digital or analog input or output, a motion axis or a communication channel
 * becomes a named port of the matching resource kind. A port is optional when its property carries
 * OptionalSlotAttribute, and results are cached per type.
 */
using System.Collections.Concurrent;
using System.Reflection;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Hardware;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Motion.Abstractions;

namespace Plugin.Platform.Equipment.Services;

internal sealed record PartPortDefinition(string Name, HardwareResourceKeyKind Kind, bool Optional);

internal static class PartPortMetadata
{
    /// <summary>
    /// Each part type is scanned only once; later calls return the cached read-only list.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IReadOnlyList<PartPortDefinition>> Cache = new();

    public static IReadOnlyList<PartPortDefinition> GetDefinitions(Type type) =>
        Cache.GetOrAdd(type, ReadDefinitions);

    private static IReadOnlyList<PartPortDefinition> ReadDefinitions(Type type)
    {
        // 读取部件公开的硬件 View 属性。
        var results = new List<PartPortDefinition>();
        foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Properties of any other type are skipped and produce no port.
            if (TryGetKind(property.PropertyType, out var kind))
            {
                results.Add(new PartPortDefinition(property.Name, kind, property.IsDefined(typeof(OptionalSlotAttribute))));
            }
        }
        return results.AsReadOnly();
    }

    private static bool TryGetKind(Type type, out HardwareResourceKeyKind kind)
    {
        // The checks run in this order and the first match wins. A type implementing both
        // IDigitalInput and IDigitalOutput is therefore classified as a digital input.
        if (typeof(IDigitalInput).IsAssignableFrom(type)) { kind = HardwareResourceKeyKind.DigitalInput; return true; }
        if (typeof(IDigitalOutput).IsAssignableFrom(type)) { kind = HardwareResourceKeyKind.DigitalOutput; return true; }
        if (typeof(IAnalogInput).IsAssignableFrom(type)) { kind = HardwareResourceKeyKind.AnalogInput; return true; }
        if (typeof(IAnalogOutput).IsAssignableFrom(type)) { kind = HardwareResourceKeyKind.AnalogOutput; return true; }
        if (typeof(IMotionAxis).IsAssignableFrom(type)) { kind = HardwareResourceKeyKind.Axis; return true; }
        // Every communication channel is reported with the TCP channel kind.
        if (typeof(ICommChannel).IsAssignableFrom(type)) { kind = HardwareResourceKeyKind.TcpChannel; return true; }
        kind = HardwareResourceKeyKind.Unknown;
        return false;
    }
}
