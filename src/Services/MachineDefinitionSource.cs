/*
 * Supplies the equipment topology snapshot from the active machine definition's content hash. It
 * also resolves the configured machine type, once at construction, to the single MachineDef among
 * the registered flow project template providers.
 */
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.Hardware;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

[Singleton<IConfigurationSnapshotProvider>]
internal sealed class EquipmentTopologySnapshotProvider : IConfigurationSnapshotProvider
{
    private readonly IActiveMachineDefinition _definition;
    public EquipmentTopologySnapshotProvider(IActiveMachineDefinition definition) => _definition = definition;
    public ConfigurationSnapshotDomain Domain => ConfigurationSnapshotDomain.EquipmentTopology;

    public ConfigurationSnapshotCandidate Capture()
    {
        // The content hash serves as both SnapshotId and ContentHash, with a fixed version "2.0"
        // and an empty error list.
        var hash = _definition.Version.ContentHash;
        return new ConfigurationSnapshotCandidate(new ConfigurationSnapshotRef(Domain, hash, hash, "2.0"), []);
    }
}

/// <summary>
/// 活动机型解析边界。
/// </summary>
[Singleton]
internal sealed class MachineDefinitionSource
{
    public MachineDefinitionSource(
        IActiveMachineDefinition active,
        IEnumerable<IFlowProjectTemplateProvider> machineProviders)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(machineProviders);

        // The machine type is captured once, and a blank value fails construction, so the service
        // cannot exist without a machine type.
        MachineId = active.Capture().MachineType;
        if (string.IsNullOrWhiteSpace(MachineId))
        {
            throw new InvalidOperationException("App:CurrentMachineType 未配置，无法装配机型与位置目录。");
        }

        // OfType keeps only the providers that are MachineDef instances; others are ignored.
        var loaded = machineProviders
            .OfType<MachineDef>()
            .ToArray();
        MachineDef = Select(loaded, provider => provider.MachineId, "MachineDef");
    }

    public string MachineId { get; }
    public MachineDef MachineDef { get; }

    private TProvider Select<TProvider>(IEnumerable<TProvider> providers, Func<TProvider, string> machineId, string contract) where TProvider : class
    {
        // The provider id is trimmed and compared case-insensitively, but MachineId itself is not
        // trimmed. Grouping by concrete type counts repeated registrations of the same class once,
        // so only two different classes claiming the id cause the "multiple" error.
        TProvider[] selected = providers
            .Where(provider => string.Equals(machineId(provider)?.Trim(), MachineId, StringComparison.OrdinalIgnoreCase))
            .GroupBy(provider => provider.GetType())
            .Select(group => group.First())
            .ToArray();
        return selected.Length switch
        {
            1 => selected[0],
            0 => throw new InvalidOperationException($"当前机型 {MachineId} 未注册 {contract}。"),
            _ => throw new InvalidOperationException($"当前机型 {MachineId} 注册了多个 {contract}。"),
        };
    }
}
