/*
 * Reports whether the equipment configuration step is done by taking a snapshot of the active
 * machine definition and counting its stations; as a singleton, one instance answers every status
 * query.
 */
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK.CfgCenter;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.CfgCenter;

[Singleton<ICfgStepStatusProvider>]
public sealed class EqpCfgStepStatusProvider : ICfgStepStatusProvider
{
    private readonly IActiveMachineDefinition _definition;

    public IReadOnlyCollection<string> StepIds { get; } = new[] { "Platform.Equipment" };

    public EqpCfgStepStatusProvider(IActiveMachineDefinition definition)
    {
        _definition = definition;
    }

    public CfgStepStatusResult GetStatus(string stepId)
    {
        // Any other step id is answered with NotConfigured carrying that same id.
        if (stepId != "Platform.Equipment")
            return CfgStepStatusResult.NotConfigured(stepId);

        var eqpCfg = _definition.Capture().Equipment;
        // A null equipment section counts as zero stations; for example, three stations yield
        // Configured with count 3.
        int stationCount = eqpCfg?.Stations.Count ?? 0;
        return stationCount > 0
            ? CfgStepStatusResult.Configured("Platform.Equipment", stationCount)
            : CfgStepStatusResult.NotConfigured("Platform.Equipment");
    }
}
