using BRAVANIA.Equipment.States;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// The equipment state transitions that the state-flow runner drives around a reset or production
/// run.
/// </summary>
public interface IEqpStateFlowLifecycle
{
    Task EnterResettingAsync(CancellationToken cancellationToken);
    Task FinishResettingAsync(bool succeeded, CancellationToken cancellationToken);
    Task EnterRunningAsync(CancellationToken cancellationToken);
    Task FinishRunningAsync(bool succeeded, CancellationToken cancellationToken);
    Task PauseRunningAsync(CancellationToken cancellationToken);
    Task ResumeRunningAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken = default);
    EquipmentState GetCurrentState();
}
