/*
 * Exercises the plug-in's state-flow behaviour end to end through TestHost. Each test builds a
 * host on copied machine and flow files, sometimes edited first or with changed service
 * registrations. It then drives IStateFlowBindingService, IStateFlowRunner and
 * StateBehaviorExecutor and checks equipment state, active alarms, the SimulatedFlowSystem history
 * and the StateRunJournal. Most run tests go through ReadyHostAsync, which starts the host, runs
 * software startup and applies the bindings in that order, because a production run is refused
 * before startup completes or before Apply. Restart tests open a second host on the same folder to
 * see which stored state comes back and how a record that no longer matches is handled.
 */
using System.Text.Json.Nodes;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.States;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Host;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.Hardware;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Plugin.Platform.Equipment.Services;

namespace Plugin.Platform.Equipment.Tests;

public sealed class StateFlowTests
{
    /// <summary>
    /// Flow ids the tests expect in the copied flows file: the flow bound to Running, one that
    /// alarm handling accepts, and one that Apply refuses when it is bound to Running.
    /// </summary>
    private const string RunningFlow = "f0000000-0000-4000-8000-000000000002";
    private const string AlarmHandlerFlow = "f0000000-0000-4000-8000-000000000005";
    private const string RawIoFlow = "f0000000-0000-4000-8000-000000000006";

    [Fact]
    public async Task Apply_ActivatesTheMachine_AndARestartRestoresActivationAndBindings()
    {
        using var host = new TestHost();
        // Apply works on a host that was never started, and it returns the binding snapshot it
        // activated.
        var snapshot = Apply(host);
        var activation = host.Get<IMachineActivationService>().ActiveActivation!;
        Assert.Equal("VacCoater", snapshot.MachineId);
        Assert.Equal(snapshot.SnapshotId, activation.Snapshots[ConfigurationSnapshotDomain.FlowBinding].SnapshotId);
        // The activation holds one snapshot per domain, five in all here, and the flow-binding
        // domain's entry is the snapshot Apply returned.
        Assert.Equal(5, activation.Snapshots.Count);

        // Restart builds a new service provider over the same folder, so the activation and the
        // active binding snapshot must be read back from files under its state folder. A reset
        // must then succeed without a second Apply.
        using var restarted = host.Restart();
        await restarted.StartAsync();
        Assert.Equal(activation.ActivationId, restarted.Get<IMachineActivationService>().ActiveActivation?.ActivationId);
        Assert.Equal(snapshot.SnapshotId, restarted.Get<IStateFlowBindingService>().ActiveSnapshot?.SnapshotId);
        Assert.True((await restarted.Get<IStateFlowRunner>().RunResetAsync(default)).Success);
    }

    [Fact]
    public async Task Reset_FailsBeforeApplyRaisingTheAlarm_AndAfterApplyRunsTheResetFlowClearingIt()
    {
        using var host = new TestHost();
        await host.StartAsync();
        var runner = host.Get<IStateFlowRunner>();
        var alarms = host.Get<InMemoryAlarmSystem>();

        // With no binding snapshot yet, the reset fails, drives the equipment to Faulted and
        // raises the reset-failure alarm. The successful reset after Apply clears that alarm and
        // returns to Idle.
        var failed = await runner.RunResetAsync(default);
        Assert.Contains("尚未应用流程绑定", failed.Error);
        Assert.Equal(EquipmentState.Faulted, State(host));
        Assert.Contains(alarms.Active, alarm => alarm.AlarmId == "STATEFLOW.RESET.FAILED");

        Apply(host);
        Assert.True((await runner.RunResetAsync(default)).Success);
        Assert.Equal(EquipmentState.Idle, State(host));
        Assert.DoesNotContain(alarms.Active, alarm => alarm.AlarmId == "STATEFLOW.RESET.FAILED");
        // History lists flow names in run order, and only Reset ran because this host never ran
        // software startup.
        Assert.Equal(["Reset"], host.Get<SimulatedFlowSystem>().History);
        Assert.Equal(StateFlowRunStatus.Succeeded, host.Get<StateRunJournal>().Current?.Status);
    }

    [Fact]
    public async Task Production_RunsTheRunningFlow_ReturnsToIdle_AndRecordsTheRun()
    {
        // The Running flow is edited to last 50 ms so the run ends by itself. History starts with
        // Startup because ReadyHostAsync ran software startup.
        using var host = await ReadyHostAsync(SetFlow("Running", "durationMs", 50));
        var result = await host.Get<IStateFlowRunner>().RunProductionAsync(StartContext(host), default);

        Assert.True(result.Success, result.Error);
        Assert.Equal(EquipmentState.Idle, State(host));
        Assert.Equal(["Startup", "Running"], host.Get<SimulatedFlowSystem>().History);
        var record = host.Get<StateRunJournal>().Current!;
        // The journal's current record is the last run: the state it ran for, the flow bound to
        // that state and its final status.
        Assert.Equal((EquipmentState.Running, Guid.Parse(RunningFlow), StateFlowRunStatus.Succeeded), (record.State, record.FlowId, record.Status));
    }

    [Fact]
    public async Task PauseResumeStop_DriveTheLifecycle_AndAStoppedRunEndsAbortedNotFaulted()
    {
        // A 30 s Running flow keeps the run in progress while the test pauses, resumes and stops
        // it.
        using var host = await ReadyHostAsync(SetFlow("Running", "durationMs", 30_000));
        var runner = host.Get<IStateFlowRunner>();
        // The task is not awaited. The equipment is already Running when the pending task is
        // returned, as the next assertion checks.
        var run = runner.RunProductionAsync(StartContext(host), default);
        Assert.Equal(EquipmentState.Running, State(host));

        await runner.PauseProductionAsync(default);
        Assert.Equal(EquipmentState.Paused, State(host));
        await runner.ResumeProductionAsync(default);
        Assert.Equal(EquipmentState.Running, State(host));
        await runner.StopProductionAsync(default);

        // A stopped run reports failure, yet both the equipment and the journal end Aborted, not
        // Faulted. WaitAsync caps the wait at 5 s so a hung run fails the test instead of blocking
        // it.
        Assert.False((await run.WaitAsync(TimeSpan.FromSeconds(5))).Success);
        Assert.Equal(EquipmentState.Aborted, State(host));
        Assert.Equal(StateFlowRunStatus.Aborted, host.Get<StateRunJournal>().Current?.Status);
    }

    [Fact]
    public async Task Production_IsRefusedWhileFaulted_RunningNoFlowAndWritingNoRecord()
    {
        using var host = await ReadyHostAsync();
        // A station fault reported with no module puts the equipment into Faulted before
        // production is attempted.
        host.Get<EquipmentRuntime>().ReportFault(null, AbortReason.StationFaulted);

        var refused = await host.Get<IStateFlowRunner>().RunProductionAsync(StartContext(host), default);
        Assert.Contains("设备当前状态为 Faulted", refused.Error);
        Assert.Equal(EquipmentState.Faulted, State(host));
        // Levels reads every module, station and equipment state machine, so this checks that no
        // level was left in Running by the refused run.
        Assert.DoesNotContain(EquipmentState.Running, Levels(host));
        Assert.Equal(["Startup"], host.Get<SimulatedFlowSystem>().History);
        // A refused run writes no journal record at all, so Current stays null.
        Assert.Null(host.Get<StateRunJournal>().Current);
    }

    [Fact]
    public async Task Reset_RefusedWhileProductionRuns_LeavesTheFaultedEquipmentAsItWas()
    {
        using var host = await ReadyHostAsync(SetFlow("Running", "durationMs", 30_000));
        var runner = host.Get<IStateFlowRunner>();
        var run = runner.RunProductionAsync(StartContext(host), default);
        // The fault arrives while the production still holds the executor. The reset is therefore
        // refused as busy and must leave the Faulted state untouched.
        host.Get<EquipmentRuntime>().ReportFault(null, AbortReason.StationFaulted);

        Assert.Contains("已有设备动作正在运行或停止", (await runner.RunResetAsync(default)).Error);
        Assert.Equal(EquipmentState.Faulted, State(host));
        // The 30 s run is stopped and awaited so the host is not disposed while it is still
        // running.
        await runner.StopProductionAsync(default);
        await run.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task PauseWhileIdle_LeavesTheFlowEngineFree_SoTheNextProductionCompletes()
    {
        using var host = await ReadyHostAsync(SetFlow("Running", "durationMs", 50));
        var runner = host.Get<IStateFlowRunner>();
        // Pausing with nothing running leaves the state Idle. The next run must still finish
        // within 5 s, which shows the pause left the flow engine free.
        await runner.PauseProductionAsync(default);
        Assert.Equal(EquipmentState.Idle, State(host));

        Assert.True((await runner.RunProductionAsync(StartContext(host), default).WaitAsync(TimeSpan.FromSeconds(5))).Success);
        Assert.Equal(EquipmentState.Idle, State(host));
    }

    [Fact]
    public async Task EmergencyStopDuringProduction_StopsTheStations_AndTheNextResetReturnsEveryLevelToIdle()
    {
        using var host = await ReadyHostAsync(SetFlow("Running", "durationMs", 30_000));
        var runner = host.Get<IStateFlowRunner>();
        var run = runner.RunProductionAsync(StartContext(host), default);
        // An emergency stop during the 30 s flow makes the run end in failure, takes the stations
        // out of Running and leaves the equipment Faulted.
        host.Get<EquipmentRuntime>().ReportEmergencyStop();

        Assert.False((await run.WaitAsync(TimeSpan.FromSeconds(5))).Success);
        // SpinUntil polls Levels for up to 5000 ms because the run task can complete before every
        // station has left Running.
        Assert.True(SpinWait.SpinUntil(() => !Levels(host).Contains(EquipmentState.Running), 5000));
        Assert.Equal(EquipmentState.Faulted, State(host));
        // The stop lets go of the executor just after the stations have moved.
        for (var tries = 0; tries < 50 && !(await runner.RunResetAsync(default)).Success; tries++) await Task.Delay(20);
        // After at most 50 reset attempts 20 ms apart, about one second, every module, station and
        // equipment level must be Idle, not only the top-level state.
        Assert.All(Levels(host), level => Assert.Equal(EquipmentState.Idle, level));
    }

    [Fact]
    public void Overrides_EditTheDraft_AndApplyTakesThemFromTheMachineFile()
    {
        using var host = new TestHost();
        var bindings = host.Get<IStateFlowBindingService>();
        var reset = bindings.GetDraftBindings()[EquipmentState.Reset];
        // The version is given with surrounding spaces, and the draft stores it trimmed, as the
        // next assertion shows.
        var code = new StateFlowBindingDef { ProjectId = reset.ProjectId, ProjectVersion = " 1.0.0 ", Channel = StateFlowChannel.CodeHandler, CodeHandlerKey = "k", Required = true };

        bindings.SetOverride(EquipmentState.Reset, code);
        Assert.Equal("1.0.0", bindings.GetDraftBindings()[EquipmentState.Reset].ProjectVersion);
        // Apply builds its slots from the machine file, so an override set on the draft must reach
        // the applied snapshot as a CodeHandler channel.
        Assert.Equal(StateFlowChannel.CodeHandler, Apply(host).FlowSlots[EquipmentState.Reset].Channel);
        // SetOverride rejects the same binding for Idle with ArgumentException.
        Assert.Throws<ArgumentException>(() => bindings.SetOverride(EquipmentState.Idle, code));

        // Reverting removes the Reset entry from the draft. Validation then reports Reset as
        // missing its required entry binding.
        bindings.RevertOverride(EquipmentState.Reset);
        Assert.False(bindings.GetDraftBindings().ContainsKey(EquipmentState.Reset));
        Assert.Contains(bindings.Validate(Describe(host)).Errors, error => error.Contains("Reset 缺少必需的入口 Flow 绑定"));
    }

    [Fact]
    public async Task CodeHandlerBinding_RunsTheHandlerMatchedByKey_WithTheProductionContextCurrent()
    {
        var handler = new RecordingHandler();
        // The override sets key TEST.HANDLER while RecordingHandler reports test.handler. The
        // handler still runs, so the key lookup does not depend on case.
        using var host = await ReadyHostAsync(
            editMachine: Override("Running", "channel", "CodeHandler", ("codeHandlerKey", "TEST.HANDLER")),
            configure: services => services.AddSingleton<IStateCodeHandler>(handler));
        var production = StartContext(host);

        Assert.True((await host.Get<IStateFlowRunner>().RunProductionAsync(production, default)).Success);
        // The handler records ProductionStartContext.Current instead of its parameter, so this
        // checks that the context passed to the run is the current one while the handler executes.
        Assert.Equal((EquipmentState.Running, production), Assert.Single(handler.Calls));
        // Only Startup is in history, because the code channel ran the Running state without the
        // flow system.
        Assert.Equal(["Startup"], host.Get<SimulatedFlowSystem>().History);
    }

    [Fact]
    public async Task SoftwareFlows_StartupMakesTheProjectReady_ThenAlarmHandlingAndShutdownRunTheirFlows()
    {
        using var host = new TestHost();
        await host.StartAsync();
        Apply(host);
        var executor = host.Get<StateBehaviorExecutor>();
        // Bindings are applied but startup has not run, so production is refused until software
        // startup completes.
        Assert.Contains("软件启动尚未完成", (await host.Get<IStateFlowRunner>().RunProductionAsync(StartContext(host), default)).Error);

        Assert.True((await executor.RunSoftwareStartupAsync(new(), default)).Success);
        Assert.True(host.Get<IFlowProjectActivationService>().Readiness.IsReady);
        Assert.True((await executor.RunAlarmHandlingAsync(Alarm(host, AlarmHandlerFlow), default)).Success);
        // The Running flow is not an alarm-handling flow, so the executor refuses it. That refused
        // run adds nothing to history.
        Assert.Contains("不是报警处置流程", (await executor.RunAlarmHandlingAsync(Alarm(host, RunningFlow), default)).Error);
        Assert.True((await executor.RunSoftwareShutdownAsync(new() { Reason = "test" }, default)).Success);
        Assert.Equal(["Startup", "AlarmHandler", "Shutdown"], host.Get<SimulatedFlowSystem>().History);
    }

    [Fact]
    public async Task FailedStartup_LocksTheProject_AndProductionIsRefusedWithItsReason()
    {
        // The Startup flow is made to fail with the reason "vacuum lost". ReadyHostAsync still
        // applies the bindings, the project stays not ready with that reason, and production
        // returns the same text as its error.
        using var host = await ReadyHostAsync(SetFlow("Startup", "fails", "vacuum lost"));
        var activation = host.Get<IFlowProjectActivationService>();
        Assert.Equal((false, "vacuum lost"), (activation.Readiness.IsReady, activation.Readiness.Reason));

        var refused = await host.Get<IStateFlowRunner>().RunProductionAsync(StartContext(host), default);
        Assert.Equal("vacuum lost", refused.Error);
        Assert.Equal(["Startup"], host.Get<SimulatedFlowSystem>().History);
    }

    /// <summary>
    /// Each argument after the message is a FixedProvider spec. The real providers are removed
    /// first, so only these are registered. A domain listed twice gives two candidates for it, and
    /// a domain left out gives none.
    /// </summary>
    [Theory]
    [InlineData("缺少 PlatformCapability 候选提供器", "EquipmentTopology", "SystemProfile")]
    [InlineData("PlatformCapability 存在多个候选提供器", "EquipmentTopology", "SystemProfile", "PlatformCapability", "PlatformCapability")]
    [InlineData("PlatformCapability: 不可用", "EquipmentTopology", "SystemProfile", "PlatformCapability!")]
    [InlineData("PlatformCapability ContentHash 为空", "EquipmentTopology", "SystemProfile", "PlatformCapability?")]
    [InlineData("InterlockPolicy 存在多个候选提供器", "EquipmentTopology", "SystemProfile", "PlatformCapability", "InterlockPolicy", "InterlockPolicy")]
    public void Apply_IsRefused_WhenASnapshotProviderIsMissingDuplicatedOrInvalid(string error, params string[] providers)
    {
        using var host = new TestHost(configure: services =>
        {
            services.RemoveAll<IConfigurationSnapshotProvider>();
            foreach (var provider in providers) services.AddSingleton<IConfigurationSnapshotProvider>(new FixedProvider(provider));
        });

        // A refused Apply leaves both the machine activation and the binding snapshot unset.
        var exception = Assert.Throws<InvalidOperationException>(() => Apply(host));
        Assert.Contains(error, exception.Message);
        Assert.Null(host.Get<IMachineActivationService>().ActiveActivation);
        Assert.Null(host.Get<IStateFlowBindingService>().ActiveSnapshot);
    }

    [Fact]
    public void MachineType_IsMatchedTrimmedAndIgnoringCase_AndTwoMachineDefsForItAreRefused()
    {
        // OtherMachineDef's id matches the machine only after trimming and ignoring case, yet it
        // still counts as a second MachineDef. Resolving the binding service therefore throws.
        using var host = new TestHost(configure: services => services.AddSingleton<IFlowProjectTemplateProvider, OtherMachineDef>());
        var exception = Assert.Throws<InvalidOperationException>(() => host.Get<IStateFlowBindingService>());
        Assert.Contains("注册了多个 MachineDef", exception.Message);
    }

    [Theory]
    [InlineData("equipment", "EquipmentTopology 当前内容与活动快照不一致")]
    [InlineData("activationId", "ActivationId 与快照引用哈希不一致")]
    [InlineData("domain", "SystemProfile 活动引用缺失")]
    public void Restart_BlocksTheActivation_WhenTheStoredRecordNoLongerMatches(string change, string reason)
    {
        using var host = new TestHost();
        Apply(host);
        // The activation record is stored at state/configuration/machine-activation.json under the
        // host folder.
        var activationFile = Path.Combine(host.Folder, "state", "configuration", "machine-activation.json");
        // There are three ways to make the stored record stop matching. Renaming the equipment
        // changes the captured topology; replacing activationId breaks its tie to the snapshot
        // references; removing SystemProfile drops one domain reference.
        switch (change)
        {
            case "equipment": EditJson(host.MachinePath, machine => machine["equipment"]!["name"] = "VacCoater-02"); break;
            case "activationId": EditJson(activationFile, record => record["activationId"] = Guid.NewGuid().ToString()); break;
            default: EditJson(activationFile, record => record["snapshots"]!.AsObject().Remove("SystemProfile")); break;
        }

        // On restart the activation is blocked rather than loaded. None is active, BlockReason
        // carries the cause, and no binding snapshot is restored.
        using var restarted = host.Restart();
        var activation = restarted.Get<IMachineActivationService>();
        Assert.Null(activation.ActiveActivation);
        Assert.Contains(reason, activation.BlockReason);
        Assert.Null(restarted.Get<IStateFlowBindingService>().ActiveSnapshot);
    }

    /// <summary>
    /// A null property removes the state's override from machine.json; otherwise that field is
    /// overwritten. Each case must fail Validate with the given message and also fail Apply,
    /// leaving nothing active.
    /// </summary>
    [Theory]
    [InlineData("Running", null, null, "动作态 Running 缺少必需的入口 Flow 绑定")]
    [InlineData("Running", "state", "Idle", "不允许绑定 Flow 的状态 Idle")]
    [InlineData("Reset", "projectId", "b0000000-0000-4000-8000-000000000001", "Reset 的 ProjectId 与当前工程不一致")]
    [InlineData("Reset", "projectVersion", "1.0.1", "Reset 的 ProjectVersion 与当前工程不一致")]
    [InlineData("Reset", "flowId", "f0000000-0000-4000-8000-000000000009", "FlowId f0000000-0000-4000-8000-000000000009 不存在")]
    [InlineData("Reset", "channel", "CodeHandler", "代码通道必须声明 CodeHandlerKey")]
    [InlineData("Running", "flowId", RawIoFlow, "裸端点节点")]
    public void Apply_IsRefused_WhenTheBindingsAreInvalid(string state, string? property, string? value, string error)
    {
        using var host = new TestHost(editMachine: Override(state, property, value));
        var bindings = host.Get<IStateFlowBindingService>();

        Assert.Contains(bindings.Validate(Describe(host)).Errors, e => e.Contains(error));
        Assert.Throws<InvalidOperationException>(() => Apply(host));
        Assert.Null(bindings.ActiveSnapshot);
        Assert.Null(host.Get<IMachineActivationService>().ActiveActivation);
    }

    [Fact]
    public async Task SecondRun_IsRefusedWhileProductionOwnsTheExecutor_LeavingStateAndJournalAlone()
    {
        using var host = await ReadyHostAsync(SetFlow("Running", "durationMs", 30_000));
        var runner = host.Get<IStateFlowRunner>();
        // The first run is left pending, and its journal record is kept so the test can prove the
        // refused second run replaced nothing.
        var first = runner.RunProductionAsync(StartContext(host, "JOB1"), default);
        var record = host.Get<StateRunJournal>().Current;

        var second = await runner.RunProductionAsync(StartContext(host, "JOB2"), default);
        Assert.Contains("已有设备动作正在运行或停止", second.Error);
        Assert.Equal(EquipmentState.Running, State(host));
        Assert.Same(record, host.Get<StateRunJournal>().Current);

        // The 30 s run is stopped and awaited so it does not outlive the host.
        await runner.StopProductionAsync(default);
        await first.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Run_IsRefusedWhileAStopIsInProgress_AndAcceptedOnceItEnds()
    {
        using var host = await ReadyHostAsync();
        var runner = host.Get<IStateFlowRunner>();
        var release = new TaskCompletionSource();
        // StopAsync gets a callback whose task completes only when release is set. This holds the
        // executor in its stopping phase until then.
        var stop = host.Get<StateBehaviorExecutor>().StopAsync(() => release.Task);

        Assert.Contains("已有设备动作正在运行或停止", (await runner.RunResetAsync(default)).Error);
        release.SetResult();
        await stop;
        Assert.True((await runner.RunResetAsync(default)).Success);
    }

    /// <summary>
    /// Each case breaks one part of the context built by StartContext. It blanks the job id, puts a
    /// new guid in the activation, process-binding activation or flow field, or replaces the first
    /// character of the snapshot id with 0.
    /// </summary>
    [Theory]
    [InlineData("job")]
    [InlineData("activation")]
    [InlineData("binding")]
    [InlineData("snapshot")]
    [InlineData("flow")]
    public async Task Production_IsRefusedAndFaulted_WhenTheStartContextDoesNotMatch(string broken)
    {
        using var host = await ReadyHostAsync();
        var result = await host.Get<IStateFlowRunner>().RunProductionAsync(StartContext(host, broken: broken), default);

        // A mismatch is refused, faults the equipment and runs no flow beyond the earlier Startup.
        Assert.Contains("本次启动信息与当前作业或配置不一致", result.Error);
        Assert.Equal(EquipmentState.Faulted, State(host));
        Assert.Equal(["Startup"], host.Get<SimulatedFlowSystem>().History);
    }

    /// <summary>
    /// A record left Running or Queued is closed as Faulted on restart, and one already Aborted
    /// keeps its status. The second restart must read back an equal record, so the recovery is
    /// written once and not repeated.
    /// </summary>
    [Theory]
    [InlineData(StateFlowRunStatus.Running, StateFlowRunStatus.Faulted)]
    [InlineData(StateFlowRunStatus.Queued, StateFlowRunStatus.Faulted)]
    [InlineData(StateFlowRunStatus.Aborted, StateFlowRunStatus.Aborted)]
    public void Restart_ClosesARunLeftOpenAsFaulted_OnceAndForAll(StateFlowRunStatus left, StateFlowRunStatus expected)
    {
        using var host = new TestHost();
        // Writes a record with the given status straight into the journal, with no run behind it.
        host.Get<StateRunJournal>().Update(new(Guid.NewGuid(), EquipmentState.Running, Guid.Parse(RunningFlow), left, DateTime.UtcNow));

        using var restarted = host.Restart();
        var recovered = restarted.Get<StateRunJournal>().Current!;
        Assert.Equal(expected, recovered.Status);
        using var again = restarted.Restart();
        Assert.Equal(recovered, again.Get<StateRunJournal>().Current);
    }

    [Fact]
    public void Restart_FlagsAnUnreadableJournal_InsteadOfGuessingTheRunsEnd()
    {
        using var host = new TestHost();
        // The journal file is state/equipment/state-flow-run.json. Truncated JSON there makes the
        // restarted journal report RecordUnreadable and no current record, instead of inferring a
        // status.
        var folder = Directory.CreateDirectory(Path.Combine(host.Folder, "state", "equipment")).FullName;
        File.WriteAllText(Path.Combine(folder, "state-flow-run.json"), "{ torn");
        using var restarted = host.Restart();
        var journal = restarted.Get<StateRunJournal>();
        Assert.True(journal.RecordUnreadable);
        Assert.Null(journal.Current);
    }

    /// <summary>
    /// Builds and starts a host, runs software startup, then applies the bindings. The startup
    /// result is not checked, so a failing Startup flow still yields a host with bindings applied
    /// and a project that is not ready.
    /// </summary>
    private static async Task<TestHost> ReadyHostAsync(Action<JsonNode>? editFlows = null, Action<JsonNode>? editMachine = null, Action<IServiceCollection>? configure = null)
    {
        var host = new TestHost(editMachine, editFlows, configure: configure);
        await host.StartAsync();
        await host.Get<StateBehaviorExecutor>().RunSoftwareStartupAsync(new(), default);
        Apply(host);
        return host;
    }

    private static EquipmentState State(TestHost host) => host.Get<IEqpStateFlowLifecycle>().GetCurrentState();

    /// <summary>
    /// Flattens the state machines into one list: each station's modules followed by the station
    /// itself, and the equipment last. ToList fixes one reading of them.
    /// </summary>
    private static IEnumerable<EquipmentState> Levels(TestHost host)
    {
        var equipment = host.Get<IEquipmentSystem>().Equipment;
        return equipment.Stations.SelectMany(s => s.Modules.Select(m => m.StateMachine.CurrentState).Append(s.StateMachine.CurrentState)).Append(equipment.StateMachine.CurrentState).ToList();
    }

    /// <summary>
    /// Describes the current flow project for binding validation: its id and version, flow names by
    /// id, and the flows FlowRawEndpointPolicy flags, which are what make Apply refuse RawIoFlow.
    /// </summary>
    private static StateFlowProjectDescriptor Describe(TestHost host)
    {
        var project = host.Get<IFlowProjectHost>().CurrentProject!;
        return new()
        {
            ProjectId = project.Id,
            ProjectVersion = project.Version,
            Flows = project.AllFlows.ToDictionary(flow => flow.Id, flow => flow.Name),
            RawEndpointFlowIds = FlowRawEndpointPolicy.FindUnsafeFlowIds(project)
        };
    }

    private static MachineBehaviorSnapshot Apply(TestHost host) => host.Get<IStateFlowBindingService>().Apply(Describe(host));

    /// <summary>
    /// Builds a start context that matches the active activation and binding snapshot, so Apply
    /// must have run first. broken names the one part to corrupt, and Id swaps in a new guid only
    /// for that part. For example, "snapshot" keeps the id but replaces its first character with 0.
    /// </summary>
    private static ProductionStartContext StartContext(TestHost host, string jobId = "JOB1", string? broken = null)
    {
        var activation = host.Get<IMachineActivationService>().ActiveActivation!.ActivationId;
        var snapshot = host.Get<IStateFlowBindingService>().ActiveSnapshot!;
        Guid Id(string part, Guid id) => broken == part ? Guid.NewGuid() : id;
        return new()
        {
            ActivationId = Id("activation", activation),
            FlowBindingSnapshotId = broken == "snapshot" ? "0" + snapshot.SnapshotId[1..] : snapshot.SnapshotId,
            FlowId = Id("flow", snapshot.FlowSlots[EquipmentState.Running].FlowId),
            Production = new() { JobId = broken == "job" ? " " : jobId, CorrelationId = Guid.NewGuid().ToString("N") },
            ProcessStart = new() { Binding = new() { ActivationId = Id("binding", activation) } }
        };
    }

    /// <summary>
    /// Alarm context for the current project's id and version; the executor decides whether the
    /// named flow may handle alarms.
    /// </summary>
    private static AlarmHandlingStartContext Alarm(TestHost host, string flowId)
    {
        var project = host.Get<IFlowProjectHost>().CurrentProject!;
        return new() { ProjectId = project.Id, ProjectVersion = project.Version, FlowId = Guid.Parse(flowId), FlowRunId = Guid.NewGuid(), AlarmId = "A1" };
    }

    /// <summary>
    /// Sets one field on the deviceFlows entry with the given name. Single throws unless exactly
    /// one entry has that name.
    /// </summary>
    private static Action<JsonNode> SetFlow(string name, string property, JsonNode value)
        => flows => flows["deviceFlows"]!.AsArray().Single(flow => (string?)flow!["name"] == name)![property] = value;

    /// <summary>Sets (or, without a property, removes) fields of the machine.json override for a state.</summary>
    private static Action<JsonNode> Override(string state, string? property, string? value, params (string Property, string Value)[] more)
        => machine =>
        {
            var overrides = machine["behavior"]!["overrides"]!.AsArray();
            // Single requires exactly one override entry for the state, so every case names a
            // state the machine file overrides.
            var item = overrides.Single(node => (string?)node!["state"] == state)!;
            if (property is null) { overrides.Remove(item); return; }
            // Extra pairs are written after the first. For example, Override("Running", "channel",
            // "CodeHandler", ("codeHandlerKey", "TEST.HANDLER")) sets both fields on the Running
            // override.
            foreach (var (key, text) in more.Prepend((property, value!))) item[key] = text;
        };

    /// <summary>
    /// Reads the file, applies the edit and writes it back compact in place, so a restarted host
    /// sees the change.
    /// </summary>
    private static void EditJson(string path, Action<JsonNode> edit)
    {
        var node = JsonNode.Parse(File.ReadAllText(path))!;
        edit(node);
        File.WriteAllText(path, node.ToJsonString());
    }

    /// <summary>
    /// Snapshot provider driven by a spec string: the domain name, plus an optional trailing ! that
    /// makes Capture report one issue, or ? that gives an empty content hash.
    /// </summary>
    private sealed class FixedProvider(string spec) : IConfigurationSnapshotProvider
    {
        /// <summary>
        /// The markers are trimmed before parsing, so "PlatformCapability!" yields the
        /// PlatformCapability domain.
        /// </summary>
        public ConfigurationSnapshotDomain Domain { get; } = Enum.Parse<ConfigurationSnapshotDomain>(spec.TrimEnd('!', '?'));

        public ConfigurationSnapshotCandidate Capture()
            => new(new(Domain, Domain.ToString(), spec.EndsWith('?') ? "" : "hash", "1"), spec.EndsWith('!') ? ["不可用"] : []);
    }

    /// <summary>
    /// A second MachineDef for the same machine, differing only in the spaces and case of its id.
    /// </summary>
    private sealed class OtherMachineDef : MachineDef
    {
        public override string MachineId => " vaccoater ";
        public override string MachineFamilyId => "Other";
        public override string MachineFamilyVersion => "2.0";
    }

    /// <summary>
    /// Code handler with key test.handler. It records each state with the ambient
    /// ProductionStartContext and always returns Ok.
    /// </summary>
    private sealed class RecordingHandler : IStateCodeHandler
    {
        public List<(EquipmentState, ProductionStartContext?)> Calls { get; } = [];
        public string Key => "test.handler";

        public Task<StateFlowRunResult> RunAsync(EquipmentState state, ProductionStartContext? production, CancellationToken cancellationToken)
        {
            Calls.Add((state, ProductionStartContext.Current));
            return Task.FromResult(StateFlowRunResult.Ok("handled"));
        }
    }
}
