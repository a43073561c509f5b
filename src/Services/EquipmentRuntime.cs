/*
 * Holds the equipment model (equipment, its stations and their modules, each with its own state
 * machine) and drives lifecycle commands by firing named triggers on those state machines.
 * InitializeAsync must succeed first: it validates the captured options, builds the model, hands
 * it to the part tree host, and attaches handlers so a module or station change recomputes its
 * parent from the worst child state. Commands check the operation gate, fire triggers through
 * TryFire, then publish an EqpStateChangedEvent carrying an abort reason. Emergency stop also sets
 * the latch, runs the actuator and asks the flow runner to abort, while an applied point set fires
 * Fault on levels that were ready, running, paused or aborted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Equipment.Events;
using BRAVANIA.Equipment.Exceptions;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Equipment.States;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Events;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Safety.Abstractions;

namespace Plugin.Platform.Equipment.Services;

[Singleton]
[Singleton<IEqpStateFlowLifecycle>]
public sealed class EquipmentRuntime : IEqpStateFlowLifecycle, IDisposable
{
    private readonly IActiveMachineDefinition _definition;
    /// <summary>
    /// Assigned without a null check, but BuildEquipmentModel dereferences it unconditionally, so
    /// initialization needs a real host.
    /// </summary>
    private readonly DevicePartTreeHost? _partTreeHost;
    private readonly EqpModelBuilder _builder;
    private readonly IOperationGate _operationPolicyService;
    private readonly IEmergencyStopActuator _emergencyStopActuator;
    private readonly IEmergencyStopLatch _emergencyStopLatch;
    /// <summary>
    /// Resolved on first use only, by ReportEmergencyStop and the Pause/Stop branches of
    /// ApplySafetyViolationAsync.
    /// </summary>
    private readonly Lazy<IStateFlowRunner> _flowRunner;
    private readonly ILogService? _logger;
    private readonly IEventAggregator? _eventBus;

    /// <summary>
    /// Stays null until the first successful build; Current and EnsureInitialized both test this
    /// field.
    /// </summary>
    private IEquipment? _current;
    /// <summary>
    /// Makes InitializeAsync run its build only once; read and written under _initializationGate.
    /// </summary>
    private bool _initialized;
    private EquipmentOptions? _activeOptions;
    /// <summary>
    /// Null when no event bus is supplied; disposed in Dispose so OnPointSetApplied stops receiving
    /// messages.
    /// </summary>
    private readonly IDisposable? _pointSetAppliedSubscription;
    private bool _disposed;
    private readonly object _initializationGate = new();

    /// <summary>
    /// Keeps each handler added by WireUpStateBubbling together with the state machine it was
    /// attached to, because the lambdas can only be detached through the same delegate instances.
    /// </summary>
    private readonly List<(IStateMachine<EquipmentState> sm, EventHandler<StateChangedEventArgs<EquipmentState>> handler)> _stateSubscriptions
        = new List<(IStateMachine<EquipmentState> sm, EventHandler<StateChangedEventArgs<EquipmentState>> handler)>();

    /// <summary>
    /// The subscription is made here, before any model exists, so OnPointSetApplied must tolerate a
    /// null _current.
    /// </summary>
    public EquipmentRuntime(
        IActiveMachineDefinition definition,
        DevicePartTreeHost partTreeHost,
        EqpModelBuilder builder,
        IEmergencyStopActuator emergencyStopActuator,
        IEmergencyStopLatch emergencyStopLatch,
        Lazy<IStateFlowRunner> flowRunner,
        IOperationGate operationPolicyService,
        ILogService? logger = null,
        IEventAggregator? eventBus = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _partTreeHost = partTreeHost;
        _builder = builder ?? throw new ArgumentNullException(nameof(builder));
        _operationPolicyService = operationPolicyService;
        _emergencyStopActuator =
            emergencyStopActuator ?? throw new ArgumentNullException(nameof(emergencyStopActuator));
        _emergencyStopLatch =
            emergencyStopLatch ?? throw new ArgumentNullException(nameof(emergencyStopLatch));
        _flowRunner = flowRunner ?? throw new ArgumentNullException(nameof(flowRunner));
        _logger = logger;
        _eventBus = eventBus;
        _pointSetAppliedSubscription = _eventBus?.GetEvent<PubSubEvent<PointSetAppliedEvent>>().Subscribe(OnPointSetApplied);
    }

    public IEquipment Current => _current ?? throw new InvalidOperationException("EquipmentService 尚未 Initialize。");

    /// <summary>
    /// All work is synchronous under the lock and a completed task is returned; cancellation is
    /// checked only before the lock. A second call returns without rebuilding, and if loading or
    /// building throws, _initialized stays false so a later call tries again.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_initializationGate)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(EquipmentRuntime));
            if (_initialized)
                return Task.CompletedTask;

            // Validation runs before the build, so invalid options never reach the builder or the
            // part tree host.
            var options = LoadEquipmentOptions();
            BuildEquipmentModel(options);
            _initialized = true;

            // For example, two stations with three modules each and one root part per module log
            // 2, 6 and 6.
            _logger?.Info(
                $"Equipment '{_current!.Name}' 初始化完成：" +
                $"{_current.Stations.Count} 个工站，" +
                $"{_current.Stations.Sum(s => s.Modules.Count)} 个模组，" +
                $"{_current.Stations.Sum(s => s.Modules.Sum(m => m.PartRoots.Count))} 个根部件。");
        }
        return Task.CompletedTask;
    }

    private EquipmentOptions LoadEquipmentOptions()
    {
        // The Equipment section is taken from a fresh Capture snapshot and assumed non-null.
        var options = _definition.Capture().Equipment!;
        ValidateEquipmentOptions(options);
        return options;
    }

    private void BuildEquipmentModel(EquipmentOptions options)
    {
        // EquipmentId comes from a second Capture call, not from the snapshot that supplied the
        // options.
        var buildResult = _builder.Build(options, _definition.Capture().EquipmentId);

        // The topology is built before any field changes, so if this throws the previous model and
        // its handlers stay in place.
        _partTreeHost!.BuildTopology(buildResult.Equipment);

        // Old handlers are detached before the model is swapped, so stale state machines cannot
        // bubble into the new tree.
        UnwireStateBubbling();
        _activeOptions = options;
        _current = buildResult.Equipment;
        WireUpStateBubbling(_current);

        // Published only after _current and the bubbling handlers are in place.
        _eventBus?.GetEvent<PubSubEvent<EqpTopologyRebuiltEvent>>().Publish(new EqpTopologyRebuiltEvent());
    }

    /// <summary>
    /// The first broken rule throws. Station keys must be non-blank and unique case-sensitively;
    /// module ids must be non-empty and unique across all stations; module keys must be non-blank
    /// and unique within their own station, ignoring case. So stations "Load" and "load" may
    /// coexist, but two modules "Arm" and "arm" in one station may not.
    /// </summary>
    private static void ValidateEquipmentOptions(EquipmentOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Name))
        {
            throw new InvalidOperationException("Equipment.name 不能为空。");
        }

        var stationKeys = new HashSet<string>(StringComparer.Ordinal);
        var moduleIds = new HashSet<Guid>();
        foreach (var station in options.Stations)
        {
            if (string.IsNullOrWhiteSpace(station.Key))
            {
                throw new InvalidOperationException($"Equipment station '{station.Name}' 缺少 key。");
            }

            if (!stationKeys.Add(station.Key))
            {
                throw new InvalidOperationException($"Equipment station key 重复: {station.Key}。");
            }

            var moduleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var module in station.Modules)
            {
                if (module.Id == Guid.Empty)
                {
                    throw new InvalidOperationException($"Equipment module '{module.Name}' 缺少稳定 id。");
                }

                if (!moduleIds.Add(module.Id))
                {
                    throw new InvalidOperationException($"Equipment module id 重复: {module.Id:D}。");
                }

                if (string.IsNullOrWhiteSpace(module.Key))
                {
                    throw new InvalidOperationException($"Equipment module '{module.Name}' 缺少 key。");
                }

                if (!moduleKeys.Add(module.Key))
                {
                    throw new InvalidOperationException($"Equipment station '{station.Key}' module key 重复: {module.Key}。");
                }
            }
        }
    }

    /// <summary>
    /// Options behind the current model; null until initialization succeeds.
    /// </summary>
    internal EquipmentOptions? ActiveOptions => _activeOptions;

    /// <summary>
    /// Takes no cancellation check; fires Stop on stations first, then the equipment, and never on
    /// modules.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        EnsureInitialized();
        EnsureCanExecute(OperationCommand.Stop);

        foreach (var st in Current.Stations)
            TryFire(st.StateMachine, "Stop");
        TryFire(Current.StateMachine, "Stop");
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The emergency stop latch is cleared before any Reset trigger, then Reset goes top-down
    /// through equipment, each station and its modules.
    /// </summary>
    public Task EnterResettingAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureInitialized();
        EnsureCanExecute(OperationCommand.Reset);

        _emergencyStopLatch.Reset();
        TryFire(Current.StateMachine, "Reset");
        foreach (var st in Current.Stations)
        {
            TryFire(st.StateMachine, "Reset");
            foreach (var m in st.Modules)
                TryFire(m.StateMachine, "Reset");
        }

        RaiseStateChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Not checked against the operation gate. The same outcome trigger reaches every level, and a
    /// failed reset is published with AbortReason.StationFaulted.
    /// </summary>
    public Task FinishResettingAsync(bool succeeded, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureInitialized();

        var trigger = succeeded ? "ResetSuccess" : "ResetFail";
        TryFire(Current.StateMachine, trigger);
        foreach (var st in Current.Stations)
        {
            TryFire(st.StateMachine, trigger);
            foreach (var m in st.Modules)
                TryFire(m.StateMachine, trigger);
        }

        RaiseStateChanged(succeeded ? AbortReason.None : AbortReason.StationFaulted);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stations receive Start only when the equipment machine accepted it; modules are not started
    /// here.
    /// </summary>
    public Task EnterRunningAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureInitialized();
        EnsureCanExecute(OperationCommand.Start);

        if (TryFire(Current.StateMachine, "Start"))
            foreach (var st in Current.Stations)
                TryFire(st.StateMachine, "Start");
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Success fires Complete bottom-up. Failure skips the initialization check here and delegates
    /// to ReportFault, which faults only the equipment level and performs that check itself.
    /// </summary>
    public Task FinishRunningAsync(bool succeeded, CancellationToken cancellationToken)
    {
        if (succeeded)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureInitialized();

            foreach (var st in Current.Stations)
                TryFire(st.StateMachine, "Complete");
            TryFire(Current.StateMachine, "Complete");
            RaiseStateChanged();
            return Task.CompletedTask;
        }

        cancellationToken.ThrowIfCancellationRequested();
        ReportFault(stationKey: null, AbortReason.StationFaulted);
        return Task.CompletedTask;
    }

    public Task PauseRunningAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureInitialized();
        EnsureCanExecute(OperationCommand.Pause);

        // Pause goes top-down: equipment first, then each station.
        TryFire(Current.StateMachine, "Pause");
        foreach (var st in Current.Stations)
            TryFire(st.StateMachine, "Pause");
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resume goes bottom-up: each station's modules, then the station, and the equipment last.
    /// </summary>
    public Task ResumeRunningAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureInitialized();
        EnsureCanExecute(OperationCommand.Resume);

        foreach (var st in Current.Stations)
        {
            foreach (var m in st.Modules)
                TryFire(m.StateMachine, "Resume");
            TryFire(st.StateMachine, "Resume");
        }

        TryFire(Current.StateMachine, "Resume");
        RaiseStateChanged();
        return Task.CompletedTask;
    }

    public EquipmentState GetCurrentState()
    {
        EnsureInitialized();
        return Current.StateMachine.CurrentState;
    }

    /// <summary>
    /// A null or empty key faults the equipment machine. A key matching no station logs a warning
    /// and returns without publishing any event; a matched station's Fault may then bubble to the
    /// equipment through its StateChanged handler.
    /// </summary>
    public void ReportFault(string? stationKey, AbortReason reason)
    {
        EnsureInitialized();
        if (string.IsNullOrEmpty(stationKey))
        {
            TryFire(Current.StateMachine, "Fault");
        }
        else
        {
            var station = FindStation(stationKey);
            if (station == null)
            {
                _logger?.Warn($"ReportFault: 未找到 station key='{stationKey}'");
                return;
            }
            TryFire(station.StateMachine, "Fault");
        }
        _logger?.Warn($"ReportFault stationKey={stationKey ?? "(equipment)"} reason={reason}");
        RaiseStateChanged(reason);
    }

    /// <summary>
    /// The latch and actuator run before the station lookup, so even an unknown station key still
    /// latches and actuates, but then returns without firing a trigger, publishing, or aborting the
    /// flow.
    /// </summary>
    public void ReportEmergencyStop(string? stationKey = null)
    {
        EnsureInitialized();
        _emergencyStopLatch.Activate();
        ExecuteEmergencyStopActuator();
        if (string.IsNullOrEmpty(stationKey))
        {
            TryFire(Current.StateMachine, "EmergencyStop");
        }
        else
        {
            var station = FindStation(stationKey);
            if (station == null)
            {
                _logger?.Warn($"ReportEmergencyStop: 未找到 station key='{stationKey}'");
                return;
            }
            TryFire(station.StateMachine, "EmergencyStop");
        }

        _logger?.Error($"ReportEmergencyStop stationKey={stationKey ?? "(equipment)"}", null);
        RaiseStateChanged(AbortReason.EmergencyStop);
        // Runs after state changes and the event have been published, so a missing runner throws
        // only once the equipment is already stopped.
        var flow = _flowRunner.Value ?? throw new InvalidOperationException("流程系统未注册，无法中止运行中的流程。");
        flow.RequestAbort();
    }

    /// <summary>
    /// Ignores messages after Dispose, before initialization, or for an empty setup. Levels are
    /// visited bottom-up: when a module's Fault bubbles the station into Faulted, the station check
    /// below fails and no second Fault is fired on it.
    /// </summary>
    private void OnPointSetApplied(PointSetAppliedEvent message)
    {
        if (_disposed || _current is null || message.SourceSetup.IsEmpty)
            return;

        foreach (var station in Current.Stations)
        {
            foreach (var module in station.Modules)
            {
                if (CanInvalidateSetupReadiness(module.StateMachine.CurrentState))
                {
                    TryFire(module.StateMachine, "Fault");
                }
            }

            if (CanInvalidateSetupReadiness(station.StateMachine.CurrentState))
            {
                TryFire(station.StateMachine, "Fault");
            }
        }

        if (CanInvalidateSetupReadiness(Current.StateMachine.CurrentState))
        {
            TryFire(Current.StateMachine, "Fault");
        }

        _logger?.Info($"Setup 已应用，设备转为等待复位: setup={message.SourceSetup}");
        RaiseStateChanged();
    }

    /// <summary>
    /// Faulted, Uninitialized and Initializing are excluded, so a level already waiting for reset,
    /// or not yet ready, is left alone.
    /// </summary>
    private static bool CanInvalidateSetupReadiness(EquipmentState state)
        => state is EquipmentState.Idle
            or EquipmentState.Running
            or EquipmentState.Paused
            or EquipmentState.Aborted;

    /// <summary>
    /// Blocks on the asynchronous actuator; any exception is logged and swallowed so emergency stop
    /// still updates the state machines.
    /// </summary>
    private void ExecuteEmergencyStopActuator()
    {
        try
        {
            _emergencyStopActuator.ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger?.Error("ReportEmergencyStop: emergency stop actuator failed.", ex);
        }
    }

    /// <summary>
    /// Allow does nothing and Block only logs. Pause and Stop return the flow runner's task, Fault
    /// faults the equipment with SafetyViolation, and EmergencyStop stops the whole equipment. A
    /// decision not listed falls through to a completed task.
    /// </summary>
    public Task ApplySafetyViolationAsync(
        SafetyCheckResult result,
        CancellationToken cancellationToken = default)
    {
        if (result is null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        EnsureInitialized();

        switch (result.Decision)
        {
            case SafetyDecision.Allow:
                break;

            case SafetyDecision.Block:
                _logger?.Warn($"Safety blocked: {result.Message}");
                break;

            case SafetyDecision.Pause:
                return _flowRunner.Value.PauseProductionAsync(cancellationToken);

            case SafetyDecision.Stop:
                return _flowRunner.Value.StopProductionAsync(cancellationToken);

            case SafetyDecision.Fault:
                ReportFault(stationKey: null, AbortReason.SafetyViolation);
                break;

            case SafetyDecision.EmergencyStop:
                ReportEmergencyStop();
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses ordinal, case-sensitive matching, the same comparison used when validating station
    /// keys.
    /// </summary>
    private IStation? FindStation(string stationKey)
        => _current?.Stations.FirstOrDefault(s => string.Equals(s.Key, stationKey, StringComparison.Ordinal));

    /// <summary>
    /// Tests _current rather than _initialized, so a model that was built counts as initialized.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_current == null)
            throw new InvalidOperationException("EquipmentService 尚未 Initialize；请先 InitializeAsync。");
    }

    /// <summary>
    /// Passes default as the gate's second argument; a refused command is expected to surface as an
    /// exception from the gate.
    /// </summary>
    private void EnsureCanExecute(OperationCommand command)
        => _operationPolicyService.EnsureCanExecute(command, default);

    /// <summary>
    /// Returns false only for a rejected transition, which is logged at debug level; any other
    /// exception from Fire propagates to the caller.
    /// </summary>
    private bool TryFire(IStateMachine<EquipmentState> sm, string trigger)
    {
        try
        {
            sm.Fire(trigger);
            return true;
        }
        catch (InvalidStateTransitionException ex)
        {
            _logger?.Debug($"状态机忽略 trigger='{trigger}' 当前状态='{ex.CurrentState}'");
            return false;
        }
    }

    /// <summary>
    /// Like TryFire, but logs rejections as warnings with a context string, because bubbling
    /// transitions are expected to succeed.
    /// </summary>
    private void TryFireRequired(IStateMachine<EquipmentState> sm, string trigger, string bubbleContext)
    {
        try
        {
            sm.Fire(trigger);
        }
        catch (InvalidStateTransitionException ex)
        {
            _logger?.Warn($"冒泡转移被拒绝（{bubbleContext}）：trigger='{trigger}' 当前状态='{ex.CurrentState}'");
        }
    }

    /// <summary>
    /// Each module handler recomputes its station from all of that station's modules, and each
    /// station handler recomputes the equipment from all stations. The two chain: a module fault
    /// can fault its station, whose own StateChanged then recomputes the equipment.
    /// </summary>
    private void WireUpStateBubbling(IEquipment equipment)
    {
        foreach (var station in equipment.Stations)
        {
            foreach (var module in station.Modules)
            {
                EventHandler<StateChangedEventArgs<EquipmentState>> onModuleChanged =
                    (_, _) => RecomputeWorstOfChildren(
                        station.StateMachine,
                        station.Modules.Select(m => m.StateMachine.CurrentState));
                module.StateMachine.StateChanged += onModuleChanged;
                _stateSubscriptions.Add((module.StateMachine, onModuleChanged));
            }

            EventHandler<StateChangedEventArgs<EquipmentState>> onStationChanged =
                (_, _) => RecomputeWorstOfChildren(
                    equipment.StateMachine,
                    equipment.Stations.Select(s => s.StateMachine.CurrentState));
            station.StateMachine.StateChanged += onStationChanged;
            _stateSubscriptions.Add((station.StateMachine, onStationChanged));
        }
    }

    /// <summary>
    /// Also called on rebuild and Dispose; clearing the list keeps a later wire-up from detaching
    /// handlers twice.
    /// </summary>
    private void UnwireStateBubbling()
    {
        foreach (var (sm, handler) in _stateSubscriptions)
        {
            sm.StateChanged -= handler;
        }
        _stateSubscriptions.Clear();
    }

    /// <summary>
    /// When the parent already equals the worst child nothing happens and no event is published.
    /// Only two escalations fire: a Faulted child faults a parent in Initializing, Idle, Running or
    /// Paused, and a Paused child pauses a Running parent. For modules Running and Paused under a
    /// Running station, worst is Paused and "Pause" is fired; other mismatches only publish an
    /// event.
    /// </summary>
    private void RecomputeWorstOfChildren(
        IStateMachine<EquipmentState> parent,
        IEnumerable<EquipmentState> children)
    {
        var worst = ComputeWorst(children);
        if (parent.CurrentState == worst)
        {
            return;
        }

        string? trigger = worst switch
        {
            EquipmentState.Faulted
                when parent.CurrentState is EquipmentState.Initializing or EquipmentState.Idle
                                          or EquipmentState.Running or EquipmentState.Paused
                => "Fault",
            EquipmentState.Paused
                when parent.CurrentState == EquipmentState.Running
                => "Pause",
            _ => null,
        };

        if (trigger is not null)
            TryFireRequired(parent, trigger, bubbleContext: $"子层最差态 {worst} ← 父层 {parent.CurrentState}");
        RaiseStateChanged();
    }

    /// <summary>
    /// Picks the child with the highest priority, keeping the first one on ties. For Idle, Aborted
    /// and Running the priorities are 2, 4 and 3, so Aborted wins. An empty sequence returns
    /// Uninitialized.
    /// </summary>
    private static EquipmentState ComputeWorst(IEnumerable<EquipmentState> children)
    {
        EquipmentState worst = EquipmentState.Uninitialized;
        int worstPriority = -1;
        foreach (var s in children)
        {
            int priority = s switch
            {
                EquipmentState.Faulted => 6,
                EquipmentState.Paused => 5,
                EquipmentState.Initializing or EquipmentState.Aborted => 4,
                EquipmentState.Running => 3,
                EquipmentState.Idle => 2,
                EquipmentState.Uninitialized => 1,
                _ => 0,
            };
            if (priority > worstPriority)
            {
                worstPriority = priority;
                worst = s;
            }
        }
        return worst;
    }

    /// <summary>
    /// Does nothing without an event bus; the reason defaults to None for ordinary transitions.
    /// </summary>
    private void RaiseStateChanged(AbortReason abortReason = AbortReason.None)
    {
        _eventBus?
            .GetEvent<PubSubEvent<EqpStateChangedEvent>>()
            .Publish(new EqpStateChangedEvent(abortReason));
    }

    /// <summary>
    /// Repeated calls do nothing. Runs without taking _initializationGate, and once _disposed is
    /// set InitializeAsync throws and OnPointSetApplied ignores messages.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _pointSetAppliedSubscription?.Dispose();
        UnwireStateBubbling();
        _disposed = true;
    }
}
