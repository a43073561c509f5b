// Stand-in for the machine type the BRAVANIA platform provides for the example's machine definition.
using BRAVANIA.Plugin.SDK.Hardware;

namespace BRAVANIA.Host;

public sealed class HostMachineDef(string machineId, string familyId, string familyVersion) : MachineDef
{
    public override string MachineId { get; } = machineId;
    public override string MachineFamilyId { get; } = familyId;
    public override string MachineFamilyVersion { get; } = familyVersion;
}
