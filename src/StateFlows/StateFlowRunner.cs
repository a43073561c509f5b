/*
 * Runs reset or production inside the executor's owned run: it enters the lifecycle state, checks
 * the equipment reached it, verifies the active project, picks the bound action and executes it,
 * journaling the run before and after. Afterwards the lifecycle transition is finished only when
 * the state was entered and the run either succeeded or was not stopped. Pause and resume move the
 * lifecycle first and then the executor. Stop and abort set the stop flag and hand the lifecycle's
 * stop to the executor.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.States;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.Registration;
using Plugin.Platform.Equipment.Services;

namespace Plugin.Platform.Equipment.StateFlows;

/// <summary>
/// Runs reset and production as the executor's owned run between the lifecycle's enter and finish
/// transitions, and records every run in the journal.
/// </summary>
[Singleton<IStateFlowRunner>]
public sealed class StateFlowRunner : IStateFlowRunner
{
    private readonly IEqpStateFlowLifecycle _lifecycle;
    private readonly StateBehaviorExecutor _executor;
    private readonly StateRunJournal _journal;
    private readonly IAlarmSystem? _alarms;
    private readonly ILogService? _logger;
    /// <summary>
    /// Set by a stop or abort; a run that ends while it is set finishes as stopped, leaving the
    /// state to the stop instead of faulting it.
    /// </summary>
    private volatile bool _stopRequested;

    public StateFlowRunner(IEqpStateFlowLifecycle lifecycle, StateBehaviorExecutor executor, StateRunJournal journal, IAlarmSystem? alarms = null, ILogService? logger = null)
    {
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _alarms = alarms;
        _logger = logger;
    }

    public async Task<StateFlowRunResult> RunResetAsync(CancellationToken cancellationToken)
    {
        var (result, finish) = await RunStateAsync(EquipmentState.Reset, OperationCommand.Reset, null, _lifecycle.EnterResettingAsync, cancellationToken).ConfigureAwait(false);
        if (finish)
        {
            // CancellationToken.None keeps the finishing transition from being skipped by a
            // cancellation after the run. The reset alarm is published only when the transition is
            // finished.
            await _lifecycle.FinishResettingAsync(result.Success, CancellationToken.None).ConfigureAwait(false);
            StateFlowResetAlarm.Publish(_alarms, _logger, result);
        }
        return result;
    }

    public async Task<StateFlowRunResult> RunProductionAsync(ProductionStartContext production, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(production);
        var (result, finish) = await RunStateAsync(EquipmentState.Running, OperationCommand.Start, production, _lifecycle.EnterRunningAsync, cancellationToken).ConfigureAwait(false);
        if (finish)
            await _lifecycle.FinishRunningAsync(result.Success, CancellationToken.None).ConfigureAwait(false);
        return result;
    }

    public async Task PauseProductionAsync(CancellationToken cancellationToken)
    {
        await _lifecycle.PauseRunningAsync(cancellationToken).ConfigureAwait(false);
        // The executor is paused only if the lifecycle actually reached Paused; a pause that the
        // state machine refused leaves the run going.
        if (_lifecycle.GetCurrentState() == EquipmentState.Paused)
            await _executor.PauseAsync().ConfigureAwait(false);
    }

    public async Task ResumeProductionAsync(CancellationToken cancellationToken)
    {
        await _lifecycle.ResumeRunningAsync(cancellationToken).ConfigureAwait(false);
        await _executor.ResumeAsync().ConfigureAwait(false);
    }

    public Task StopProductionAsync(CancellationToken cancellationToken)
    {
        // The flag is set before the executor stops, so a run ending because of it is journaled as
        // Aborted and its lifecycle finish is skipped.
        _stopRequested = true;
        return _executor.StopAsync(() => _lifecycle.StopAsync(cancellationToken));
    }

    public void RequestAbort()
    {
        _stopRequested = true;
        _executor.RequestAbort(() => _lifecycle.StopAsync());
    }

    private async Task<(StateFlowRunResult Result, bool Finish)> RunStateAsync(EquipmentState state, OperationCommand command, ProductionStartContext? production, Func<CancellationToken, Task> enter, CancellationToken cancellationToken)
    {
        // The lifecycle is entered and the record written inside the owned run, so a run refused
        // because another one owns the executor leaves the journal and the state machines
        // untouched; so does an equipment that the enter could not move into the state.
        var entered = false;
        var result = await _executor.RunOwnedAsync(async token =>
        {
            // Cleared at the start of each owned run, so a stop left over from an earlier run does
            // not mark this one as aborted.
            _stopRequested = false;
            await enter(token).ConfigureAwait(false);
            var current = _lifecycle.GetCurrentState();
            if (current != state)
                return StateFlowRunResult.Fail($"设备当前状态为 {current}，无法进入动作态 {state}。");
            entered = true;
            var rejected = await _executor.VerifyActiveProjectAsync(state, token).ConfigureAwait(false);
            // A rejection from project verification becomes the failure directly, and no action is
            // selected.
            var (selection, failure) = rejected is null ? _executor.SelectActiveAction(state, production) : (null, rejected);
            if (selection is null)
                return failure!;

            var record = new StateFlowRunRecord(Guid.NewGuid(), state, selection.Binding.FlowId, StateFlowRunStatus.Running, DateTime.UtcNow);
            _journal.Update(record);
            var (success, error) = await _executor.ExecuteAsync(selection, state, production, command, record.RunId, () => _stopRequested, token).ConfigureAwait(false);
            // Success gives Succeeded; a failure while a stop is requested gives Aborted, and any
            // other failure gives Faulted.
            var status = success ? StateFlowRunStatus.Succeeded : _stopRequested ? StateFlowRunStatus.Aborted : StateFlowRunStatus.Faulted;
            _journal.Update(record with { Status = status, EndedAtUtc = DateTime.UtcNow, Reason = error });
            return success ? StateFlowRunResult.Ok($"动作态 {state} 已完成。") : StateFlowRunResult.Fail(error ?? $"动作态 {state} 执行失败。");
        }, cancellationToken).ConfigureAwait(false);
        // Entered and succeeded gives finish true. Entered, failed and not stopped also finishes,
        // with succeeded false. Entered, failed and stopped gives false, leaving the state to the
        // stop. Not entered never finishes.
        return (result, entered && (result.Success || !_stopRequested));
    }
}
