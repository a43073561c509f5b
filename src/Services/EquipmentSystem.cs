/*
 * Implements IEquipmentSystem as a facade that forwards to the equipment runtime, the part tree,
 * the driver registry and the endpoint directory. Initialization is detected by whether reading
 * the runtime's Current throws InvalidOperationException. Station lookups return empty or false
 * before that point, while the Equipment property is not guarded. Lifecycle calls and fault
 * reports go straight to the runtime, and driver and part lists are copied into new lists on each
 * call.
 */
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.States;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

[Singleton<IEquipmentSystem>]
public sealed class EquipmentSystem : IEquipmentSystem, IDisposable
{
    private readonly EquipmentRuntime _runtime;
    private readonly IDevicePartTree _partTree;
    private readonly IDriverRegistry _drivers;
    private readonly IEndpointDirectory _endpoints;

    public EquipmentSystem(EquipmentRuntime runtime, IDevicePartTree partTree, IDriverRegistry drivers, IEndpointDirectory endpoints)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _partTree = partTree ?? throw new ArgumentNullException(nameof(partTree));
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        _endpoints = endpoints ?? throw new ArgumentNullException(nameof(endpoints));
    }

    public bool IsInitialized
    {
        get
        {
            // Reading Current is the only probe of state here, and an InvalidOperationException is
            // taken to mean the runtime is not yet initialized.
            try { _ = _runtime.Current; return true; }
            catch (InvalidOperationException) { return false; }
        }
    }

    /// <summary>
    /// With no drivers registered, All returns true, so an initialized system with no drivers
    /// counts as healthy.
    /// </summary>
    public bool IsHealthy => IsInitialized && Drivers.All(driver => driver.IsAvailable);
    public string? LastError => null;

    /// <summary>
    /// Unlike Stations, this has no IsInitialized check, so before initialization it passes on
    /// whatever Current does.
    /// </summary>
    public IEquipment Equipment => _runtime.Current;

    public IReadOnlyList<IStation> Stations => IsInitialized ? Equipment.Stations : [];

    public IStation GetStation(string key)
    {
        // The Get methods wrap the Try methods and turn a miss into KeyNotFoundException.
        if (!TryGetStation(key, out var station))
            throw new KeyNotFoundException($"工站 '{key}' 不存在。");
        return station!;
    }

    public bool TryGetStation(string key, out IStation? station)
    {
        station = null;
        if (string.IsNullOrWhiteSpace(key) || !IsInitialized)
            return false;
        // Keys match without regard to case, and with duplicate keys the first station in list
        // order wins.
        station = Equipment.Stations.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
        return station is not null;
    }

    public IPart GetPart(string path)
    {
        if (!TryGetPart(path, out var part))
            throw new KeyNotFoundException($"部件 '{path}' 不存在。");
        return part!;
    }

    public bool TryGetPart(string path, out IPart? part)
    {
        // Part lookup does not check IsInitialized and relies on the tree's Find result.
        part = _partTree.Tree.Find(path);
        return part is not null;
    }

    public IReadOnlyList<IPart> FindParts(string pathPrefix)
    {
        // A blank prefix returns every part in the tree.
        if (string.IsNullOrWhiteSpace(pathPrefix))
            return _partTree.Tree.All().ToList();

        return _partTree.Tree.All()
            .Where(item => item.Path.StartsWith(pathPrefix.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public IReadOnlyList<IDriver> Drivers => _drivers.All.ToList();

    public bool TryGetDriver<T>(string driverId, out T? driver) where T : class, IDriver
    {
        driver = _drivers.Resolve<T>(driverId);
        return driver is not null;
    }

    public IReadOnlyList<IDriver> GetDriversByType(string driverType) => _drivers.GetByType(driverType).ToList();

    public IReadOnlyList<EndpointDirectoryEntry> Endpoints => _endpoints.Entries;

    public Task InitializeAsync(CancellationToken ct = default) => _runtime.InitializeAsync(ct);

    public Task StopAsync(CancellationToken ct = default) => _runtime.StopAsync(ct);

    /// <summary>
    /// Blocks the caller until the runtime's StopAsync completes.
    /// </summary>
    public void Shutdown() => _runtime.StopAsync().GetAwaiter().GetResult();

    public void ReportFault(string stationKey, AbortReason reason) => _runtime.ReportFault(stationKey, reason);

    public void ReportEmergencyStop(string? stationKey = null) => _runtime.ReportEmergencyStop(stationKey);

    public Task ApplySafetyViolationAsync(SafetyCheckResult result, CancellationToken ct = default) => _runtime.ApplySafetyViolationAsync(result, ct);

    public void Dispose()
    {
    }
}
