using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Behavior;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// Runs reset and production through the flows or code handlers bound to those states.
/// </summary>
public interface IStateFlowRunner
{
    Task<StateFlowRunResult> RunResetAsync(CancellationToken cancellationToken);
    Task<StateFlowRunResult> RunProductionAsync(ProductionStartContext production, CancellationToken cancellationToken);
    Task PauseProductionAsync(CancellationToken cancellationToken);
    Task ResumeProductionAsync(CancellationToken cancellationToken);
    Task StopProductionAsync(CancellationToken cancellationToken);
    void RequestAbort();
}
