using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Plugin.SDK.Registration;
using Plugin.Platform.Equipment.Models;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// The built model; the part tree itself is built separately by DevicePartTreeHost.
/// </summary>
public sealed record EqpModelBuildResult(IEquipment Equipment);

/// <summary>
/// Builds the equipment, station and module models from the equipment options, each with its own
/// state machine.
/// </summary>
[Singleton]
public sealed class EqpModelBuilder
{
    public EqpModelBuildResult Build(EquipmentOptions options, string equipmentId)
    {
        ArgumentNullException.ThrowIfNull(options);
        var equipment = new Models.Equipment(equipmentId, options.Name, new EqpStateMachine());
        foreach (var stationOptions in options.Stations)
        {
            var station = new Station(stationOptions.Key, stationOptions.Key, stationOptions.Name, equipment, new StationStateMachine());
            foreach (var moduleOptions in stationOptions.Modules)
            {
                // Module roots are the module's own part declarations; their ids are the root part
                // paths of the part tree.
                var roots = moduleOptions.Parts.Select(part => new PartReference(part.Id.Trim())).ToList();
                station.Modules.Add(new Module(moduleOptions.Id.ToString("D"), moduleOptions.Key, moduleOptions.Name, station, new ModuleStateMachine(), roots));
            }
            equipment.Stations.Add(station);
        }
        return new EqpModelBuildResult(equipment);
    }
}
