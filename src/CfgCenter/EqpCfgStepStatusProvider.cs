namespace Plugin.Platform.Equipment.CfgCenter;

/// <summary>
/// Registered as a singleton, so one instance serves every status query; the current definition is
/// fetched on each call, not cached.
/// </summary>
[BRAVANIA.Plugin.SDK.Registration.Singleton<BRAVANIA.Plugin.SDK.CfgCenter.ICfgStepStatusProvider>]
public sealed class EqpCfgStepStatusProvider : BRAVANIA.Plugin.SDK.CfgCenter.ICfgStepStatusProvider
{
    private readonly BRAVANIA.Machine.Configuration.IActiveMachineDefinition _definition;

    public System.Collections.Generic.IReadOnlyCollection<string> StepIds { get; } = new[] { "Platform.Equipment" };

    public EqpCfgStepStatusProvider(BRAVANIA.Machine.Configuration.IActiveMachineDefinition definition)
    {
        _definition = definition;
    }

    public BRAVANIA.Plugin.SDK.CfgCenter.CfgStepStatusResult GetStatus(string stepId)
    {
        // Any step id other than the one in StepIds is reported as not configured rather than
        // rejected.
        if (stepId != "Platform.Equipment")
            return BRAVANIA.Plugin.SDK.CfgCenter.CfgStepStatusResult.NotConfigured(stepId);

        var eqpCfg = _definition.Capture().Equipment;
        // A missing equipment section counts as zero stations, so it reads as not configured.
        int stationCount = eqpCfg?.Stations.Count ?? 0;
        // The step is configured once at least one station exists; for example, 3 stations gives
        // Configured with a count of 3.
        return stationCount > 0
            ? BRAVANIA.Plugin.SDK.CfgCenter.CfgStepStatusResult.Configured("Platform.Equipment", stationCount)
            : BRAVANIA.Plugin.SDK.CfgCenter.CfgStepStatusResult.NotConfigured("Platform.Equipment");
    }
}
