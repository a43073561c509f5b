/*
 * Gates and runs equipment state behaviours, software startup and shutdown, and alarm handling,
 * either through the flow engine or through registered code handlers. Callers check readiness with
 * VerifyActiveProjectAsync, obtain a binding from SelectActiveAction, and pass that selection to
 * ExecuteAsync. RunOwnedAsync can wrap such work so that only one owned execution exists at a
 * time. StopAsync, guarded by the same lock, cancels that execution, waits for it to finish, and
 * then stops the flow engine. Startup and shutdown prefer a bound system flow of the matching
 * category, and otherwise fall back to a lifecycle code handler chosen by machine type. Most
 * failures come back as result values, while cancellation is usually let through.
 */
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.States;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

[Singleton]
public sealed class StateBehaviorExecutor
{
    /// <summary>
    /// These are resolved only on first use of Value inside a method, so constructing this executor
    /// never resolves them.
    /// </summary>
    private readonly Lazy<IFlowProjectHost> _projectHost;
    private readonly Lazy<IFlowSystem> _flow;
    private readonly IStateFlowBindingService _bindingService;
    private readonly Lazy<IFlowProjectActivationService> _projectActivation;
    private readonly IMachineActivationService _activationService;
    /// <summary>
    /// Both handler lists are copied to arrays once at construction. A null sequence becomes an
    /// empty array, so later lookups simply find no handler.
    /// </summary>
    private readonly IReadOnlyList<IStateCodeHandler> _codeHandlers;
    private readonly IReadOnlyList<ISoftwareLifecycleCodeHandler> _lifecycleHandlers;
    private readonly ILogService _logger;
    /// <summary>
    /// Guards _activeExecution, _stopping and every assignment to ActiveExecution.CancellationTask.
    /// </summary>
    private readonly object _executionGate = new();
    /// <summary>
    /// The run currently owned by RunOwnedAsync, or null when none is owned.
    /// </summary>
    private ActiveExecution? _activeExecution;
    /// <summary>
    /// Counts StopAsync calls that are still in progress; RunOwnedAsync refuses new runs while it
    /// is nonzero. Because it is a counter, overlapping stops each release only their own
    /// increment.
    /// </summary>
    private int _stopping;

    public StateBehaviorExecutor(
        Lazy<IFlowProjectHost> projectHost,
        Lazy<IFlowSystem> flow,
        IStateFlowBindingService bindingService,
        Lazy<IFlowProjectActivationService> projectActivation,
        IMachineActivationService activationService,
        IEnumerable<IStateCodeHandler> codeHandlers,
        IEnumerable<ISoftwareLifecycleCodeHandler> lifecycleHandlers,
        ILogService logger)
    {
        _projectHost = projectHost ?? throw new ArgumentNullException(nameof(projectHost));
        _flow = flow ?? throw new ArgumentNullException(nameof(flow));
        _bindingService = bindingService ?? throw new ArgumentNullException(nameof(bindingService));
        _projectActivation = projectActivation ?? throw new ArgumentNullException(nameof(projectActivation));
        _activationService = activationService ?? throw new ArgumentNullException(nameof(activationService));
        _codeHandlers = codeHandlers?.ToArray() ?? Array.Empty<IStateCodeHandler>();
        _lifecycleHandlers = lifecycleHandlers?.ToArray() ?? Array.Empty<ISoftwareLifecycleCodeHandler>();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns null when the project may be used and a failure result otherwise. Reset only
    /// requires a loaded project, so it skips the Readiness.IsReady check that every other state
    /// must pass. In both cases the activation service's own verification runs last.
    /// </summary>
    public async Task<StateFlowRunResult?> VerifyActiveProjectAsync(EquipmentState state, CancellationToken cancellationToken)
    {
        if (state == EquipmentState.Reset)
        {
            // If Readiness gives no reason, a default message is used instead of an empty one.
            if (_projectHost.Value.CurrentProject == null)
                return StateFlowRunResult.Fail(string.IsNullOrWhiteSpace(_projectActivation.Value.Readiness.Reason) ? "未加载流程工程，无法复位。" : _projectActivation.Value.Readiness.Reason);
        }
        else if (!_projectActivation.Value.Readiness.IsReady)
            return StateFlowRunResult.Fail(_projectActivation.Value.Readiness.Reason);
        // A null result means verification passed.
        return await _projectActivation.Value.VerifyActiveProjectAsync(cancellationToken).ConfigureAwait(false) ? null : StateFlowRunResult.Fail(_projectActivation.Value.Readiness.Reason);
    }

    /// <summary>
    /// Returns either a selection or a failure, never both. The checks run in order and stop at the
    /// first failure: a project is loaded, binding snapshot has been applied, a machine activation
    /// exists, the activation's FlowBinding snapshot has the same id, project id and version match,
    /// and the state has an entry slot. Running adds production checks on top of these.
    /// </summary>
    public (StateBehaviorSelection?, StateFlowRunResult?) SelectActiveAction(EquipmentState state, ProductionStartContext? production)
    {
        var project = _projectHost.Value.CurrentProject;
        if (project == null) return (null, StateFlowRunResult.Fail("未加载流程工程。"));
        // Describe rescans the project for raw-endpoint flows on every call.
        var descriptor = Describe(project);
        var snapshot = _bindingService.ActiveSnapshot;
        if (snapshot == null) return (null, StateFlowRunResult.Fail("设备动作未启动：尚未应用流程绑定。"));
        var activation = _activationService.ActiveActivation;
        if (activation == null) return (null, StateFlowRunResult.Fail(_activationService.BlockReason ?? "机器没有可用的活动配置，禁止启动设备动作态。"));
        // The activation must record this exact binding snapshot id, compared case-sensitively. A
        // missing FlowBinding entry fails the same way.
        if (!activation.Snapshots.TryGetValue(ConfigurationSnapshotDomain.FlowBinding, out var flowSnapshot) || !StringComparer.Ordinal.Equals(flowSnapshot.SnapshotId, snapshot.SnapshotId))
            return (null, StateFlowRunResult.Fail("设备动作未启动：活动配置与流程绑定不一致，禁止混用。"));
        // The binding snapshot must have been built for the loaded project id and trimmed version; a
        // reloaded or edited project invalidates it until bindings are applied again.
        if (snapshot.ProjectId != descriptor.ProjectId || !string.Equals(snapshot.ProjectVersion, descriptor.ProjectVersion.Trim(), StringComparison.Ordinal))
            return (null, StateFlowRunResult.Fail("活动状态流程绑定与当前工程版本不一致，请重新应用配置。"));
        // Each state needs its own entry binding; there is no fallback slot.
        if (!snapshot.FlowSlots.TryGetValue(state, out var binding))
            return (null, StateFlowRunResult.Fail($"动作态 {state} 缺少入口流程绑定。"));
        if (state == EquipmentState.Running)
        {
            // Only flow-channel entries are checked against the raw-endpoint list; code-handler
            // bindings skip this check.
            if (binding.Channel == StateFlowChannel.EspFlow && descriptor.RawEndpointFlowIds.Contains(binding.FlowId))
                return (null, StateFlowRunResult.Fail("生产未启动：入口流程含有直接写数字输出或等数字输入的步骤。"));
            if (production == null) return (null, StateFlowRunResult.Fail("生产未启动：没有本次生产的启动信息。"));
            // The start context needs non-blank job and correlation ids. Its activation id and its
            // process-start binding's activation id must both equal the current activation, and
            // its snapshot id must match. For the flow channel, its FlowId must also match. For
            // example, a context built under activation A is rejected once activation B is active.
            if (string.IsNullOrWhiteSpace(production.Production.JobId) || string.IsNullOrWhiteSpace(production.Production.CorrelationId) || production.ActivationId != activation.ActivationId || production.ProcessStart.Binding.ActivationId != activation.ActivationId || !StringComparer.Ordinal.Equals(production.FlowBindingSnapshotId, snapshot.SnapshotId) || (binding.Channel == StateFlowChannel.EspFlow && production.FlowId != binding.FlowId))
                return (null, StateFlowRunResult.Fail("生产未启动：本次启动信息与当前作业或配置不一致。"));
        }
        // The selection keeps the activation and snapshot ids as they were at selection time.
        return (new StateBehaviorSelection(activation.ActivationId, snapshot.SnapshotId, binding), null);
    }

    /// <summary>
    /// On failure the project activation is locked, and on success startup is marked as succeeded.
    /// A failed verification returns without calling Lock here. Exceptions other than cancellation
    /// lock and log; cancellation propagates without locking.
    /// </summary>
    public async Task<StateFlowRunResult> RunSoftwareStartupAsync(SoftwareStartupStartContext context, CancellationToken cancellationToken)
    {
        try
        {
            if (!await _projectActivation.Value.VerifyActiveProjectAsync(cancellationToken).ConfigureAwait(false))
                return StateFlowRunResult.Fail(_projectActivation.Value.Readiness.Reason);
            var project = _projectHost.Value.CurrentProject;
            if (project == null)
            {
                _projectActivation.Value.Lock("活动流程工程未装载，软件启动失败。");
                return StateFlowRunResult.Fail(_projectActivation.Value.Readiness.Reason);
            }
            StateFlowRunResult result;
            // Only a bound system flow of the Startup category is run here; anything else falls
            // through to the code path.
            if (TryResolveSystemFlow(project, SystemFlowSlot.Startup, FlowCategory.Startup, out var flow))
            {
                // The context is passed as a flow input in a case-insensitive dictionary, so the
                // flow can read the key in any casing.
                var flowResult = await _flow.Value.RunAsync(new FlowRunRequest
                {
                    ProjectId = project.Id,
                    ProjectVersion = project.Version,
                    FlowId = flow!.Id,
                    RunId = Guid.NewGuid(),
                    Inputs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["SoftwareStartupStartContext"] = context }
                }, cancellationToken).ConfigureAwait(false);
                // The failure text is taken from Error, then Message, then a default.
                result = flowResult.Success ? StateFlowRunResult.Ok("软件启动流程已完成，活动工程已就绪。") : StateFlowRunResult.Fail(flowResult.Error ?? flowResult.Message ?? "软件启动流程执行失败。");
            }
            else
            {
                // If there is no lifecycle handler either, this still counts as success with a
                // skip message, so startup is marked as succeeded.
                result = await ExecuteLifecycleCodeAsync(project.MachineTypeId, handler => handler.RunStartupAsync(context, cancellationToken), "软件启动", "软件启动已跳过（无流程绑定且无代码实现）。", "软件启动代码路径执行失败。").ConfigureAwait(false);
            }
            // Lock runs before the result is returned, so a failed startup leaves the activation
            // locked.
            if (!result.Success) { _projectActivation.Value.Lock(result.Error ?? result.Message ?? "软件启动执行失败。"); return result; }
            // Reached only after a successful flow or code path.
            _projectActivation.Value.MarkStartupSucceeded();
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _projectActivation.Value.Lock("软件启动异常：" + exception.Message);
            _logger.Error("软件启动执行异常。", exception);
            return StateFlowRunResult.Fail(_projectActivation.Value.Readiness.Reason);
        }
    }

    /// <summary>
    /// Unlike startup, this only needs a loaded project. It neither verifies nor locks activation,
    /// and exceptions from the flow run are not caught here.
    /// </summary>
    public async Task<StateFlowRunResult> RunSoftwareShutdownAsync(SoftwareShutdownStartContext context, CancellationToken cancellationToken)
    {
        var project = _projectHost.Value.CurrentProject;
        if (project == null) return StateFlowRunResult.Fail("未加载流程工程，无法执行软件关闭流程。");
        if (TryResolveSystemFlow(project, SystemFlowSlot.Shutdown, FlowCategory.Shutdown, out var flow))
        {
            var result = await _flow.Value.RunAsync(new FlowRunRequest
            {
                ProjectId = project.Id,
                ProjectVersion = project.Version,
                FlowId = flow!.Id,
                RunId = Guid.NewGuid(),
                Inputs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["SoftwareShutdownStartContext"] = context
                }
            }, cancellationToken).ConfigureAwait(false);
            if (result.Success)
                return StateFlowRunResult.Ok($"软件关闭流程已完成（{context.Reason}）。");
            // Failures are logged here and also returned to the caller.
            _logger.Error($"软件关闭 Flow 执行失败（{context.Reason}）：{result.Error ?? result.Message}", null);
            return StateFlowRunResult.Fail(result.Error ?? result.Message ?? "软件关闭流程执行失败。");
        }

        // Handler exceptions are caught inside ExecuteLifecycleCodeAsync and turned into a fixed
        // failure message.
        return await ExecuteLifecycleCodeAsync(
            project.MachineTypeId,
            handler => handler.RunShutdownAsync(context, cancellationToken),
            "软件关闭",
            $"软件关闭已跳过（{context.Reason}）。",
            "软件关闭代码路径执行失败。").ConfigureAwait(false);
    }

    /// <summary>
    /// The context must name the loaded project id and its exact version. The binding snapshot and
    /// activation must agree with each other and with the project, as in SelectActiveAction, where
    /// the snapshot version is compared to the trimmed project version. The named flow must exist
    /// and belong to the AlarmHandler category.
    /// </summary>
    public async Task<StateFlowRunResult> RunAlarmHandlingAsync(AlarmHandlingStartContext context, CancellationToken cancellationToken)
    {
        var project = _projectHost.Value.CurrentProject;
        if (project == null) return StateFlowRunResult.Fail("未加载流程工程。");
        if (project.Id != context.ProjectId || !string.Equals(project.Version, context.ProjectVersion, StringComparison.Ordinal))
            return StateFlowRunResult.Fail("报警处置未执行：处置流程与当前工程版本不一致。");
        var snapshot = _bindingService.ActiveSnapshot;
        var activation = _activationService.ActiveActivation;
        if (snapshot == null || activation == null) return StateFlowRunResult.Fail("报警处置未执行：机器没有可用的活动配置。");
        if (!activation.Snapshots.TryGetValue(ConfigurationSnapshotDomain.FlowBinding, out var flowSnapshot) || !StringComparer.Ordinal.Equals(flowSnapshot.SnapshotId, snapshot.SnapshotId) || snapshot.ProjectId != project.Id || !string.Equals(snapshot.ProjectVersion, project.Version.Trim(), StringComparison.Ordinal))
            return StateFlowRunResult.Fail("报警处置未执行：当前活动配置与流程工程不一致。");
        var flow = project.FindFlow(context.FlowId);
        if (flow == null) return StateFlowRunResult.Fail("报警处置未执行：指定流程不存在。");
        if (flow.Category != FlowCategory.AlarmHandler) return StateFlowRunResult.Fail("报警处置未执行：所选流程不是报警处置流程。");
        // The copy is case-insensitive, so context keys that differ only by case make ToDictionary
        // throw, and this happens outside the try block.
        var inputs = context.Inputs.ToDictionary(p => p.Key, p => (object?)p.Value, StringComparer.OrdinalIgnoreCase);
        // Added after the copy, so it replaces any caller input with the same name.
        inputs["AlarmHandlingStartContext"] = context;
        FlowResult result;
        try
        {
            // The run uses the context's own FlowRunId and project fields, not freshly generated
            // ones.
            result = await _flow.Value.RunAsync(new FlowRunRequest
            {
                ProjectId = context.ProjectId,
                ProjectVersion = context.ProjectVersion,
                FlowId = context.FlowId,
                RunId = context.FlowRunId,
                Inputs = inputs
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Exceptions other than cancellation become a failed FlowResult; cancellation
            // propagates to the caller.
            _logger.Error($"报警 {context.AlarmId} 的处置 FlowRun 异常。", exception);
            result = FlowResult.Fail(exception.Message);
        }
        // Only Error is used for the failure text, with a default when it is null.
        return result.Success ? StateFlowRunResult.Ok($"报警 {context.AlarmId} 的处置 Flow 已完成，等待报警源清除。") : StateFlowRunResult.Fail(result.Error ?? "报警处置流程执行失败。");
    }

    /// <summary>
    /// Allows one owned execution at a time and refuses to start while another is running or while
    /// any stop is in progress. A linked token source lets StopAsync cancel the work independently
    /// of the caller's token.
    /// </summary>
    public async Task<StateFlowRunResult> RunOwnedAsync(Func<CancellationToken, Task<StateFlowRunResult>> execute, CancellationToken cancellationToken)
    {
        ActiveExecution execution;
        lock (_executionGate)
        {
            if (_stopping != 0 || _activeExecution != null)
                return StateFlowRunResult.Fail("已有设备动作正在运行或停止，拒绝启动。");
            // This is checked after the gate checks but before registering, so a caller that is
            // already cancelled throws without occupying the slot.
            cancellationToken.ThrowIfCancellationRequested();
            execution = new ActiveExecution(cancellationToken);
            _activeExecution = execution;
        }
        try
        {
            // The work receives the linked token, not the caller's token.
            return await execute(execution.Cancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            Task cancellation;
            lock (_executionGate)
            {
                // The slot is cleared and CancellationTask is read under the same lock. A
                // concurrent StopAsync has therefore either already stored its cancel task, or it
                // finds no execution.
                _activeExecution = null;
                cancellation = execution.CancellationTask;
            }
            // Any pending CancelAsync is awaited before the source is disposed, so it is never
            // disposed while cancellation is still running. Completion is signalled last, so
            // StopAsync resumes only after this cleanup.
            try { await cancellation.ConfigureAwait(false); }
            finally { execution.Cancellation.Dispose(); execution.Completion.TrySetResult(); }
        }
    }

    /// <summary>
    /// Blocks new owned runs, requests cancellation of the current one, and waits for both the
    /// cancellation and the run to complete. It then stops the flow engine and invokes onStopped.
    /// The counter is decremented in finally even if a step throws.
    /// </summary>
    public async Task StopAsync(Func<Task>? onStopped = null)
    {
        ActiveExecution? execution;
        Task cancellation;
        lock (_executionGate)
        {
            _stopping++;
            execution = _activeExecution;
            // Cancellation is requested only once. A repeated stop reuses the stored
            // CancellationTask, and a source already cancelled through the caller's token keeps
            // its completed task.
            if (execution != null && !execution.Cancellation.IsCancellationRequested)
                execution.CancellationTask = execution.Cancellation.CancelAsync();
            cancellation = execution?.CancellationTask ?? Task.CompletedTask;
        }
        try
        {
            try
            {
                await cancellation.ConfigureAwait(false);
            }
            finally
            {
                // The run's completion is awaited even if awaiting the cancellation threw.
                if (execution != null) await execution.Completion.Task.ConfigureAwait(false);
            }
            // The flow engine is stopped even when no owned execution existed.
            await _flow.Value.StopAsync().ConfigureAwait(false);
            if (onStopped != null) await onStopped().ConfigureAwait(false);
        }
        finally
        {
            lock (_executionGate)
            {
                _stopping--;
            }
        }
    }

    /// <summary>
    /// These pass straight through to the flow engine without taking the execution gate.
    /// </summary>
    public Task PauseAsync() => _flow.Value.PauseAsync();
    public Task ResumeAsync() => _flow.Value.ResumeAsync();
    /// <summary>
    /// Starts the stop without waiting for it. Only a faulted stop is observed, and it is logged.
    /// </summary>
    public void RequestAbort(Func<Task>? onStopped = null)
    {
        StopAsync(onStopped).ContinueWith(
            task => _logger.Error("急停后的流程中止请求失败。", task.Exception),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// The CodeHandler channel goes to a registered code handler, and every other channel goes to
    /// the flow engine. flowRunId is used only on the flow path.
    /// </summary>
    public Task<(bool success, string? error)> ExecuteAsync(
        StateBehaviorSelection selection, EquipmentState state, ProductionStartContext? production,
        OperationCommand command, Guid flowRunId, Func<bool> stopRequested, CancellationToken cancellationToken)
        => selection.Binding.Channel == StateFlowChannel.CodeHandler
            ? ExecuteCodeAsync(selection.Binding, state, production, command, stopRequested, cancellationToken)
            : ExecuteFlowAsync(selection.Binding, production, command, flowRunId, stopRequested, cancellationToken);

    private async Task<(bool, string?)> ExecuteCodeAsync(StateFlowBindingDef binding, EquipmentState state, ProductionStartContext? production, OperationCommand command, Func<bool> stopRequested, CancellationToken cancellationToken)
    {
        // Keys match case-insensitively, and the first registered handler with a matching key
        // wins.
        var handler = _codeHandlers.FirstOrDefault(candidate => string.Equals(candidate.Key, binding.CodeHandlerKey, StringComparison.OrdinalIgnoreCase));
        if (handler == null) return (false, $"动作态 {state} 的代码通道处理器 {binding.CodeHandlerKey} 未注册。");
        try
        {
            // The value returned by Push is disposed when the try block exits, including when an
            // exception is thrown.
            using var _ = ProductionStartContext.Push(production);
            var code = await handler.RunAsync(state, production, cancellationToken).ConfigureAwait(false);
            // Cancellation is reported as a stop only when stopRequested() is true. Otherwise it
            // falls to the general catch, where it is logged and returned as a failure, so this
            // method does not throw.
            return (code.Success, code.Success ? null : code.Error ?? code.Message);
        }
        catch (OperationCanceledException) when (stopRequested()) { return (false, "状态流程已停止。"); }
        catch (Exception exception) { _logger.Error($"动作态 {state} 的代码通道执行异常。", exception); return (false, exception.Message); }
    }

    private async Task<(bool, string?)> ExecuteFlowAsync(StateFlowBindingDef binding, ProductionStartContext? production, OperationCommand command, Guid flowRunId, Func<bool> stopRequested, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _flow.Value.RunAsync(new FlowRunRequest
            {
                ProjectId = binding.ProjectId,
                ProjectVersion = binding.ProjectVersion,
                FlowId = binding.FlowId,
                RunId = flowRunId,
                Production = production,
            }, cancellationToken).ConfigureAwait(false);
            // On failure only Error is returned, with no fallback to Message, so the error text
            // can be null.
            return (result.Success, result.Success ? null : result.Error);
        }
        catch (OperationCanceledException) when (stopRequested())
        {
            return (false, "状态流程已停止。");
        }
        catch (Exception exception)
        {
            // As in ExecuteCodeAsync, cancellation without a stop request lands here and is
            // returned rather than thrown.
            _logger.Error("动作态 Flow 通道的 FlowRun 异常。", exception);
            return (false, exception.Message);
        }
    }

    /// <summary>
    /// A missing handler counts as success, with a warning and the skip message. Handler exceptions
    /// other than cancellation become the fixed failure message.
    /// </summary>
    private async Task<StateFlowRunResult> ExecuteLifecycleCodeAsync(string machineTypeId, Func<ISoftwareLifecycleCodeHandler, Task<StateFlowRunResult>> invoke, string what, string skipMessage, string failureMessage)
    {
        var handler = ResolveLifecycleHandler(machineTypeId);
        if (handler == null) { _logger.Warn(what + "未绑定流程且无代码实现，已跳过。"); return StateFlowRunResult.Ok(skipMessage); }
        try { return await invoke(handler).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException) { _logger.Error(what + "代码路径执行异常。", exception); return StateFlowRunResult.Fail(failureMessage); }
    }

    /// <summary>
    /// A case-insensitive match on machine type returns at once, and the first handler with a blank
    /// MachineTypeId is kept as the fallback. Given handlers [blank, "A"], machine "a" gets "A" and
    /// machine "B" gets the blank one.
    /// </summary>
    private ISoftwareLifecycleCodeHandler? ResolveLifecycleHandler(string machineTypeId)
    {
        ISoftwareLifecycleCodeHandler? fallback = null;
        foreach (var candidate in _lifecycleHandlers)
            if (string.IsNullOrWhiteSpace(candidate.MachineTypeId)) fallback ??= candidate;
            else if (string.Equals(candidate.MachineTypeId, machineTypeId, StringComparison.OrdinalIgnoreCase)) return candidate;
        return fallback;
    }
    /// <summary>
    /// The slot binding must exist, be non-null and be in the Bound state. Exactly one device flow
    /// with that id must exist, since SingleOrDefault throws on duplicates, and its category must
    /// match. Only DeviceFlows are searched, not AllFlows.
    /// </summary>
    private static bool TryResolveSystemFlow(FlowProject project, SystemFlowSlot slot, FlowCategory category, out FlowDef? flow)
    {
        flow = null;
        if (!project.SystemFlowBindings.TryGetValue(slot, out var binding) ||
            binding == null ||
            binding.State != BRAVANIA.Equipment.Actions.EquipmentActionState.Bound)
            return false;
        flow = project.DeviceFlows.SingleOrDefault(candidate => candidate.Id == binding.FlowId);
        if (flow == null || flow.Category != category)
        {
            flow = null;
            return false;
        }
        return true;
    }
    /// <summary>
    /// The flow-name map is built from AllFlows, so duplicate flow ids make ToDictionary throw.
    /// </summary>
    private static StateFlowProjectDescriptor Describe(FlowProject project) => new()
    {
        ProjectId = project.Id,
        ProjectVersion = project.Version,
        Flows = project.AllFlows.ToDictionary(flow => flow.Id, flow => flow.Name),
        RawEndpointFlowIds = FlowRawEndpointPolicy.FindUnsafeFlowIds(project)
    };

    /// <summary>
    /// Per-run state consisting of the linked token source, a completion signal for StopAsync, and
    /// the pending cancel task. CancellationTask starts completed and is replaced only under the
    /// gate, by StopAsync.
    /// </summary>
    private sealed class ActiveExecution
    {
        public ActiveExecution(CancellationToken token)
        {
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            CancellationTask = Task.CompletedTask;
        }

        public CancellationTokenSource Cancellation { get; }
        public TaskCompletionSource Completion { get; }
        public Task CancellationTask { get; set; }
    }
}
