/*
 * Covers equipment startup and state behaviour on a started TestHost: the model and part tree
 * built from the machine JSON, lifecycle calls that carry states from equipment to stations and
 * modules, faults and pauses that rise from modules and stations, safety decisions, point-set
 * invalidation, the bare EqpStateMachine transition table, and starts refused for invalid options,
 * uninitialized motion or broken part bindings. Most assertions compare a single string from
 * States, which renders the equipment, each station and its modules in one line. Several tests
 * also check alarms, the emergency-stop latch and the actuator's execution count read from the
 * host.
 */
using BRAVANIA.Core.Hardware;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Exceptions;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Equipment.States;
using BRAVANIA.Host;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Events;
using Plugin.Platform.Equipment.Services;
using Prism.Events;
using static BRAVANIA.Equipment.States.EquipmentState;

namespace Plugin.Platform.Equipment.Tests;

public sealed class EquipmentStartupTests
{
    /// <summary>
    /// Equipment, then station S1 with two modules and S2 with one, all Idle right after start.
    /// </summary>
    private const string AllIdle = "Idle|S1:Idle(Idle,Idle)|S2:Idle(Idle)";

    private static async Task<TestHost> Started()
    {
        var host = new TestHost();
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// Renders the form "Equipment|S1:Station(module,module)|S2:...", in model order, so a single
    /// string comparison covers every state machine.
    /// </summary>
    private static string States(TestHost host)
    {
        var e = host.Get<IEquipmentSystem>().Equipment;
        return e.StateMachine.CurrentState + string.Concat(e.Stations.Select(s =>
            $"|{s.Key}:{s.StateMachine.CurrentState}({string.Join(",", s.Modules.Select(m => m.StateMachine.CurrentState))})"));
    }

    [Fact]
    public async Task Start_builds_model_part_tree_and_part_variables()
    {
        using var host = await Started();
        var equipment = host.Get<IEquipmentSystem>().Equipment;

        Assert.Equal(("EQ-01", "VacCoater-01"), (equipment.Id, equipment.Name));
        var clamp = equipment.Stations[0].Modules[0];
        // A module's path is "S1.Clamp", the station key and module segment joined by a dot, while
        // its Id is the stable GUID from the JSON.
        Assert.Equal(("6f0e3f1a-0b7c-4d5e-9a11-000000000001", "S1.Clamp"), (clamp.Id, clamp.Path));
        Assert.Equal(["Cyl1", "V1"], clamp.PartRoots.Select(r => r.Path));
        Assert.Equal(AllIdle, States(host));
        var parts = host.Get<DevicePartTreeHost>().Tree!.All().ToList();
        Assert.Equal(["Cyl1", "V1", "V2", "P1", "G1", "G2", "G3"], parts.Select(p => p.Path));
        Assert.All(parts, p => Assert.True(p.IsInitialized));
        // Starting also registers per-part variables; Cyl1's feedback timeout is read back as 500.
        Assert.Equal(500, host.Get<InMemoryVariableEditor>().Values["Equipment/Parts/Cyl1/FeedbackTimeoutMs"]);
        Assert.Empty(host.Get<InMemoryAlarmSystem>().Active);
    }

    [Fact]
    public async Task Lifecycle_drives_reset_run_pause_resume_complete_stop_and_failed_run()
    {
        using var host = await Started();
        var life = host.Get<IEqpStateFlowLifecycle>();
        var ct = CancellationToken.None;
        // The latch is set before the reset so the test can show that entering Resetting clears
        // it.
        host.Get<EmergencyStopLatch>().Activate();

        await life.EnterResettingAsync(ct);
        Assert.Equal("Reset|S1:Reset(Reset,Reset)|S2:Reset(Reset)", States(host));
        Assert.False(host.Get<EmergencyStopLatch>().IsActive);
        await life.FinishResettingAsync(false, ct);
        // A failed reset faults every station and module, not only the equipment.
        Assert.Equal("Faulted|S1:Faulted(Faulted,Faulted)|S2:Faulted(Faulted)", States(host));
        await life.EnterResettingAsync(ct);
        await life.FinishResettingAsync(true, ct);
        Assert.Equal(AllIdle, States(host));

        await life.EnterRunningAsync(ct);
        // Running and Paused reach the stations only; modules stay Idle.
        Assert.Equal("Running|S1:Running(Idle,Idle)|S2:Running(Idle)", States(host));
        await life.PauseRunningAsync(ct);
        Assert.Equal("Paused|S1:Paused(Idle,Idle)|S2:Paused(Idle)", States(host));
        await life.ResumeRunningAsync(ct);
        await life.FinishRunningAsync(true, ct);
        Assert.Equal(AllIdle, States(host));

        await life.EnterRunningAsync(ct);
        await life.StopAsync(ct);
        // Stop moves the equipment and stations to Aborted. Finishing the run as failed then
        // leaves the equipment Faulted.
        Assert.Equal("Aborted|S1:Aborted(Idle,Idle)|S2:Aborted(Idle)", States(host));
        await life.FinishRunningAsync(false, ct);
        Assert.Equal(Faulted, life.GetCurrentState());
    }

    [Fact]
    public async Task Fault_on_a_station_bubbles_to_the_equipment_and_an_unknown_station_is_ignored()
    {
        using var host = await Started();
        var system = host.Get<IEquipmentSystem>();

        // An unknown station key changes nothing and does not throw.
        system.ReportFault("S9", AbortReason.StationFaulted);
        Assert.Equal(AllIdle, States(host));
        system.ReportFault("S2", AbortReason.StationFaulted);
        // The fault rises to the equipment but does not spread to S1 or to S2's module.
        Assert.Equal("Faulted|S1:Idle(Idle,Idle)|S2:Faulted(Idle)", States(host));
    }

    [Fact]
    public async Task Emergency_stop_faults_the_equipment_latches_and_actuates()
    {
        using var host = await Started();

        host.Get<IEquipmentSystem>().ReportEmergencyStop();

        Assert.Equal(Faulted, host.Get<IEquipmentSystem>().Equipment.StateMachine.CurrentState);
        Assert.True(host.Get<EmergencyStopLatch>().IsActive);
        // The emergency stop is actuated exactly once for one report.
        Assert.Equal(1, host.Get<EmergencyStopActuator>().ExecutionCount);
    }

    /// <summary>
    /// Each decision maps to one state of a running equipment: Block keeps it Running, Pause gives
    /// Paused, Stop gives Aborted, and Fault gives Faulted. EmergencyStop also gives Faulted and in
    /// addition sets the latch.
    /// </summary>
    [Theory]
    [InlineData(SafetyDecision.Block, Running, false)]
    [InlineData(SafetyDecision.Pause, Paused, false)]
    [InlineData(SafetyDecision.Stop, Aborted, false)]
    [InlineData(SafetyDecision.Fault, Faulted, false)]
    [InlineData(SafetyDecision.EmergencyStop, Faulted, true)]
    public async Task Safety_violation_applies_its_decision_to_a_running_equipment(SafetyDecision decision, EquipmentState expected, bool latched)
    {
        using var host = await Started();
        await host.Get<IEqpStateFlowLifecycle>().EnterRunningAsync(CancellationToken.None);

        await host.Get<IEquipmentSystem>().ApplySafetyViolationAsync(new SafetyCheckResult { Decision = decision, Message = "test" });

        Assert.Equal(expected, host.Get<IEquipmentSystem>().Equipment.StateMachine.CurrentState);
        Assert.Equal(latched, host.Get<EmergencyStopLatch>().IsActive);
    }

    [Theory]
    [InlineData("P1", "Faulted|S1:Faulted(Faulted,Faulted)|S2:Faulted(Faulted)")]
    [InlineData(" ", AllIdle)]
    public async Task Applied_point_set_invalidates_idle_machines(string setup, string expected)
    {
        using var host = await Started();

        // The stub's Publish calls subscribers synchronously on this thread, so the states can be
        // asserted straight after. A named setup faults every idle machine; a blank name counts as
        // an empty SetupRef and changes nothing.
        host.Get<IEventAggregator>().GetEvent<PubSubEvent<PointSetAppliedEvent>>().Publish(new PointSetAppliedEvent(new SetupRef(setup)));

        Assert.Equal(expected, States(host));
    }

    [Theory]
    [InlineData(Idle, "Reset", Reset)]
    [InlineData(Faulted, "Reset", Reset)]
    [InlineData(Aborted, "Reset", Reset)]
    [InlineData(Running, "Reset", null)]
    [InlineData(Reset, "ResetSuccess", Idle)]
    [InlineData(Reset, "ResetFail", Faulted)]
    [InlineData(Idle, "Start", Running)]
    [InlineData(Paused, "Start", null)]
    [InlineData(Running, "Complete", Idle)]
    [InlineData(Running, "Pause", Paused)]
    [InlineData(Paused, "Resume", Running)]
    [InlineData(Reset, "Stop", Aborted)]
    [InlineData(Paused, "Stop", Aborted)]
    [InlineData(Idle, "Stop", null)]
    [InlineData(Initializing, "Fault", Faulted)]
    [InlineData(Aborted, "Fault", Faulted)]
    [InlineData(Uninitialized, "Fault", null)]
    [InlineData(Uninitialized, "EmergencyStop", Faulted)]
    [InlineData(Faulted, "EmergencyStop", null)]
    public void Transition_table_permits_only_the_listed_moves(EquipmentState from, string trigger, EquipmentState? to)
    {
        // Exercises the bare state machine, with no host. A null target means the trigger must be
        // rejected.
        var machine = new EqpStateMachine(from);

        if (to is null)
            Assert.Equal(from, Assert.Throws<InvalidStateTransitionException>(() => machine.Fire(trigger)).CurrentState);
        else
        {
            machine.Fire(trigger);
            Assert.Equal(to, machine.CurrentState);
        }
    }

    [Fact]
    public void Only_reset_and_running_are_flow_states()
        => Assert.Equal([Reset, Running], Enum.GetValues<EquipmentState>().Where(EqpStateMachineDef.IsFlowState));

    [Fact]
    public async Task Rejected_trigger_is_ignored()
    {
        using var host = await Started();
        var life = host.Get<IEqpStateFlowLifecycle>();

        // Resume and Pause from Idle are rejected, but through the lifecycle no exception reaches
        // the caller, unlike a direct Fire.
        await life.ResumeRunningAsync(CancellationToken.None);
        await life.PauseRunningAsync(CancellationToken.None);

        Assert.Equal(AllIdle, States(host));
    }

    [Fact]
    public async Task Faulted_module_faults_its_running_station_and_the_equipment()
    {
        using var host = await Started();
        await host.Get<IEqpStateFlowLifecycle>().EnterRunningAsync(CancellationToken.None);

        // Modules[1] is S1's second module.
        host.Get<IEquipmentSystem>().GetStation("S1").Modules[1].StateMachine.Fire("Fault");

        // Only S1 and the equipment fault; S1's other module and S2 keep their states.
        Assert.Equal("Faulted|S1:Faulted(Idle,Faulted)|S2:Running(Idle)", States(host));
    }

    [Fact]
    public async Task Paused_station_pauses_the_running_equipment_which_its_resume_does_not_pull_back()
    {
        using var host = await Started();
        await host.Get<IEqpStateFlowLifecycle>().EnterRunningAsync(CancellationToken.None);
        var s2 = host.Get<IEquipmentSystem>().GetStation("S2").StateMachine;

        s2.Fire("Pause");
        Assert.Equal("Paused|S1:Running(Idle,Idle)|S2:Paused(Idle)", States(host));
        s2.Fire("Resume");
        // The station is back to Running, but the equipment stays Paused.
        Assert.Equal("Paused|S1:Running(Idle,Idle)|S2:Running(Idle)", States(host));
    }

    /// <summary>
    /// station and module are indexes into the JSON, where -1 stops at the parent level. For
    /// example, (1, 0, "id", ...01) gives S2's first module the clamp module's id, and the start
    /// reports a duplicate id.
    /// </summary>
    [Theory]
    [InlineData(-1, -1, "name", " ", "Equipment.name 不能为空")]
    [InlineData(1, -1, "key", " ", "station 'Process chamber' 缺少 key")]
    [InlineData(1, -1, "key", "S1", "station key 重复: S1")]
    [InlineData(1, 0, "id", "00000000-0000-0000-0000-000000000000", "module 'Chamber module' 缺少稳定 id")]
    [InlineData(1, 0, "id", "6f0e3f1a-0b7c-4d5e-9a11-000000000001", "module id 重复: 6f0e3f1a-0b7c-4d5e-9a11-000000000001")]
    [InlineData(0, 1, "key", "", "module 'Vent module' 缺少 key")]
    [InlineData(0, 1, "key", "clamp", "station 'S1' module key 重复: clamp")]
    public async Task Invalid_equipment_options_fail_initialization(int station, int module, string property, string value, string message)
    {
        using var host = new TestHost(m =>
        {
            var node = m["equipment"]!;
            if (station >= 0) node = node["stations"]![station]!;
            if (module >= 0) node = node["modules"]![module]!;
            node[property] = value;
        });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(host.StartAsync);

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task Start_is_refused_while_motion_is_not_initialized()
    {
        using var host = new TestHost();
        var motion = host.Get<SimulatedMotionRuntime>();
        // The simulated runtime is told it is not ready before start; the error text must carry
        // its InitializationError.
        motion.IsInitialized = false;
        motion.InitializationError = "card offline";

        var error = await Assert.ThrowsAsync<InvalidOperationException>(host.StartAsync);

        Assert.Contains("card offline", error.Message);
        // The refusal comes before any part is initialized.
        Assert.DoesNotContain(host.Get<DevicePartTreeHost>().Tree!.All(), p => p.IsInitialized);
    }

    [Fact]
    public async Task Missing_required_port_fails_start_with_binding_alarm_which_a_passing_build_clears()
    {
        // Removes Cyl1's first port, the Advance binding the error names.
        using var host = new TestHost(m => m["equipment"]!["stations"]![0]!["modules"]![0]!["parts"]![0]!["ports"]!.AsArray().RemoveAt(0));
        var alarms = host.Get<InMemoryAlarmSystem>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(host.StartAsync);

        Assert.Contains("[E1] Cyl1.Advance", error.Message);
        Assert.Equal([BindingGateAlarm.AlarmId], alarms.Active.Select(a => a.AlarmId));

        var document = host.Get<IMachineDocument>();
        var edit = document.BeginEdit();
        var cylinder = edit.Definition.Equipment!.Stations[0].Modules[0].Parts[0];
        cylinder.Ports.Add(new() { Key = "Advance", Resource = new() { Kind = HardwareResourceKeyKind.DigitalOutput, Key = "ivk:Card1:DO0" } });
        document.Save(edit);
        // The port is restored through a document edit, and only the topology is rebuilt, with no
        // restart, yet this alone clears the gate alarm.
        host.Get<DevicePartTreeHost>().BuildTopology(host.Get<IEquipmentSystem>().Equipment);

        Assert.Empty(alarms.Active);
    }

    [Fact]
    public async Task Part_failing_to_initialize_adds_an_error_fails_start_and_raises_the_gate_alarm()
    {
        using var host = new TestHost(m =>
        {
            var card = m["motion"]!["cards"]![0]!;
            // Drops the card's sixth digital output, which the export test shows as DO5 "Pump
            // run", so part P1 cannot initialize.
            card["doCount"] = 5;
            card["do"]!.AsArray().RemoveAt(5);
        });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(host.StartAsync);

        Assert.Contains("[E6] P1", error.Message);
        Assert.Contains(host.Get<InMemoryAlarmSystem>().Active, alarm => alarm.AlarmId == "EQUIPMENT.BINDING.FAILED" && alarm.Message!.Text.Contains("[E6] P1"));
    }
}
