// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Plugin.SDK.CfgCenter;

public enum CfgStepState { NotConfigured, Configured }

public sealed record CfgStepStatusResult(string StepId, CfgStepState State, int Count)
{
    public static CfgStepStatusResult NotConfigured(string stepId) => new(stepId, CfgStepState.NotConfigured, 0);
    public static CfgStepStatusResult Configured(string stepId, int count) => new(stepId, CfgStepState.Configured, count);
}

/// <summary>Reports how far the configuration-center steps it owns are configured.</summary>
public interface ICfgStepStatusProvider
{
    IReadOnlyCollection<string> StepIds { get; }
    CfgStepStatusResult GetStatus(string stepId);
}
