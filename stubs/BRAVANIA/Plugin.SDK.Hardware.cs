// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Flow.Abstractions;

namespace BRAVANIA.Plugin.SDK.Hardware;

/// <summary>A machine type a plug-in provides (selected by <see cref="MachineId"/>).</summary>
public abstract class MachineDef : IFlowProjectTemplateProvider
{
    public abstract string MachineId { get; }
    public abstract string MachineFamilyId { get; }
    public abstract string MachineFamilyVersion { get; }
}
