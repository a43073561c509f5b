// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Core.Hardware;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Equipment.States;
using BRAVANIA.Motion.Abstractions;

namespace BRAVANIA.Equipment.Abstractions;

public interface IEquipment
{
    string Id { get; }
    string Name { get; }
    IReadOnlyList<IStation> Stations { get; }
    IStateMachine<EquipmentState> StateMachine { get; }
}

public interface IStation
{
    string Id { get; }
    string Key { get; }
    string Path { get; }
    string Name { get; }
    IReadOnlyList<IModule> Modules { get; }
    IEquipment Equipment { get; }
    IStateMachine<EquipmentState> StateMachine { get; }
}

public interface IModule
{
    string Id { get; }
    string Key { get; }
    string Path { get; }
    string Name { get; }
    IReadOnlyList<PartReference> PartRoots { get; }
    IStation Station { get; }
    IStateMachine<EquipmentState> StateMachine { get; }
}

/// <summary>A built part of the device tree (PartBase implements it).</summary>
public interface IPart
{
    string Key { get; }
    string Path { get; }
    string DisplayName { get; }
}

public interface IDriver
{
    bool IsAvailable { get; }
}

public interface IDriverRegistry
{
    IEnumerable<IDriver> All { get; }
    T? Resolve<T>(string driverId) where T : class, IDriver;
    IEnumerable<IDriver> GetByType(string driverType);
}

public sealed record EndpointDirectoryEntry(string Key, string Name, HardwareResourceKeyKind Kind);

public interface IEndpointDirectory
{
    IReadOnlyList<EndpointDirectoryEntry> Entries { get; }
    IDigitalInput Di(string key);
}

public interface IEquipmentSystem
{
    Task InitializeAsync(CancellationToken ct = default);
    bool IsInitialized { get; }
    bool IsHealthy { get; }
    string? LastError { get; }
    IEquipment Equipment { get; }
    IReadOnlyList<IStation> Stations { get; }
    IStation GetStation(string key);
    bool TryGetStation(string key, out IStation? station);
    IPart GetPart(string path);
    bool TryGetPart(string path, out IPart? part);
    IReadOnlyList<IPart> FindParts(string pathPrefix);
    IReadOnlyList<IDriver> Drivers { get; }
    bool TryGetDriver<T>(string driverId, out T? driver) where T : class, IDriver;
    IReadOnlyList<IDriver> GetDriversByType(string driverType);
    IReadOnlyList<EndpointDirectoryEntry> Endpoints { get; }
    Task StopAsync(CancellationToken ct = default);
    void Shutdown();
    void ReportFault(string stationKey, AbortReason reason);
    void ReportEmergencyStop(string? stationKey = null);
    Task ApplySafetyViolationAsync(SafetyCheckResult result, CancellationToken ct = default);
}

[Flags]
public enum OfflineEngineeringImportScope
{
    None = 0,
    BoardResources = 1,
    EquipmentTopology = 2,
    MonitorRules = 4,
}

public interface IMachineTemplateApplyService;

public interface IOfflineImportService;

public interface IUnsavedChangesTracker;
