using System.Collections.ObjectModel;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Hardware;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;

namespace Plugin.Platform.Equipment.ViewModels;

/// <summary>原子能力调试面板：每个工站一组 IO、轴、设备动作与部件能力调试项。</summary>
public sealed class AtomicCapabilityDebugViewModel
{
    private readonly IHardwareRuntime _hardware;
    private readonly ILogService _log;

    /// <summary>
    /// Groups are built once from the equipment as it stands; IO and axis rows come from the
    /// hardware resources the station's modules own in the active machine definition.
    /// </summary>
    public AtomicCapabilityDebugViewModel(
        IEquipmentSystem equipment,
        IHardwareRuntime hardware,
        IActiveMachineDefinition machine,
        ILogService log)
    {
        ArgumentNullException.ThrowIfNull(equipment);
        ArgumentNullException.ThrowIfNull(machine);
        _hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));
        _log = log ?? throw new ArgumentNullException(nameof(log));

        IReadOnlyList<IStation> stations = equipment.Stations;
        // A blank prefix lists every part; parts belong to a station through OwningStationKey.
        IReadOnlyList<IPart> parts = stations.Count == 0 ? [] : equipment.FindParts(string.Empty);
        List<StationOptions> options = machine.Capture().Equipment?.Stations ?? [];
        foreach (IStation station in stations)
        {
            var group = new StationDebugGroup(station.Key, station.Name, station.StateMachine.CurrentState.ToString());
            var stationOptions = options.FirstOrDefault(item => string.Equals(item.Key, station.Key, StringComparison.OrdinalIgnoreCase));
            AddHardwareRows(group, stationOptions?.Modules.SelectMany(module => module.HardwareResources) ?? []);

            if (station is IEquipmentActionHost host)
            {
                foreach (EquipmentAction action in host.Actions)
                    group.EquipmentActions.Add(new EquipmentActionDebugItem(this, host.ActionOwner, station.Name, action, host.ActionImplementation as IVacChamber));
            }

            foreach (PartBase part in parts.OfType<PartBase>().Where(part => string.Equals(part.OwningStationKey, station.Key, StringComparison.OrdinalIgnoreCase)))
            {
                // A part offering several capabilities gets one item, for the first listed here.
                AtomicDeviceItem? item = part switch
                {
                    ICylinder cylinder => new CylinderDebugItem(this, cylinder),
                    IVacPump pump => new PumpDebugItem(this, pump),
                    IProcessValve valve => new ValveDebugItem(this, valve),
                    IMassFlowCtrl mfc => new MfcDebugItem(this, mfc),
                    IPressureCtrl apc => new ApcDebugItem(this, apc),
                    IPlasmaPowerSupply supply => new PlasmaDebugItem(this, supply),
                    _ => null,
                };
                if (item is not null)
                    group.Actions.Add(item);
            }

            Groups.Add(group);
        }
    }

    public ObservableCollection<StationDebugGroup> Groups { get; } = [];

    /// <summary>Re-reads every row and item of every group.</summary>
    public void Refresh()
    {
        foreach (StationDebugGroup group in Groups)
        {
            foreach (IoDebugItem io in group.Ios)
                io.NotifyFeedback();
            foreach (AxisDebugItem axis in group.Axes)
                axis.NotifyFeedback();
            foreach (EquipmentActionDebugItem action in group.EquipmentActions)
                action.NotifyFeedback();
            foreach (AtomicDeviceItem item in group.Actions)
                item.NotifyFeedback();
        }
    }

    /// <summary>
    /// Runs one debug command: the item is busy until the command ends, then shows the result's
    /// success and message; an exception counts as a failure with its message.
    /// </summary>
    public async void Run(AtomicDeviceItem item, string title, string ownerRef, Func<CancellationToken, ValueTask<EqpCommandResult>> execute)
    {
        item.MarkBusy();
        try
        {
            EqpCommandResult result = await execute(CancellationToken.None);
            item.MarkCompleted(result.IsSuccess, result.Message);
            string text = $"原子能力调试：{title}（{ownerRef}）→ {result.Status} {result.Message}";
            if (result.IsSuccess)
                _log.Info(text);
            else
                _log.Warn(text);
        }
        catch (Exception ex)
        {
            item.MarkCompleted(false, ex.Message);
            _log.Error($"原子能力调试失败：{title}（{ownerRef}）", ex);
        }
    }

    private void AddHardwareRows(StationDebugGroup group, IEnumerable<HardwareResourceRef> resources)
    {
        // Two modules may list the same channel; it gets one row.
        foreach (HardwareResourceRef resource in resources.DistinctBy(item => (item.Kind, item.Key.ToUpperInvariant())))
        {
            string? ioKind = resource.Kind switch
            {
                HardwareResourceKeyKind.DigitalInput => "DI",
                HardwareResourceKeyKind.DigitalOutput => "DO",
                HardwareResourceKeyKind.AnalogInput => "AI",
                HardwareResourceKeyKind.AnalogOutput => "AO",
                _ => null,
            };
            // Communication, slave and variable resources have no debug row.
            if (ioKind is null && resource.Kind != HardwareResourceKeyKind.Axis)
                continue;

            // A channel the runtime cannot give still gets a row that shows why.
            IHardwareHandle? handle = null;
            string? error = null;
            try
            {
                handle = resource.Kind switch
                {
                    HardwareResourceKeyKind.DigitalInput => _hardware.GetDigitalInput(resource.Key),
                    HardwareResourceKeyKind.DigitalOutput => _hardware.GetDigitalOutput(resource.Key),
                    HardwareResourceKeyKind.AnalogInput => _hardware.GetAnalogInput(resource.Key),
                    HardwareResourceKeyKind.AnalogOutput => _hardware.GetAnalogOutput(resource.Key),
                    _ => _hardware.GetAxis(resource.Key),
                };
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (ioKind is null)
                group.Axes.Add(new AxisDebugItem(resource.Key, handle as IMotionAxis, error));
            else
                group.AddIo(new IoDebugItem(ioKind, resource.Key, handle, error));
        }
    }
}
