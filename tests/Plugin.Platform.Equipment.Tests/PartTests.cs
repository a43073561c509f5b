/*
 * Exercises the parts built from the machine declaration of a started TestHost: a cylinder,
 * process valves, a vacuum pump and vacuum gauges. A test can edit a part's declaration through
 * PartDecl before start, then looks the part up by path. It drives sensors with Di or PresetAnalog
 * on the simulated runtime and reads outputs back with Do. Each outcome is checked as a status and
 * code pair, together with the part's derived State, so the command result and the state rules are
 * both covered.
 */
using System.Text.Json.Nodes;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Host;
using BRAVANIA.Motion.Abstractions;

namespace Plugin.Platform.Equipment.Tests;

public sealed class PartTests
{
    /// <summary>
    /// The host is started before it is returned, so every part is built from the edited
    /// declaration; the caller disposes the host.
    /// </summary>
    private static async Task<TestHost> StartAsync(Action<JsonNode>? editMachine = null)
    {
        var host = new TestHost(editMachine);
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// Casts the part to the requested capability interface; a mismatched type throws and fails the
    /// test.
    /// </summary>
    private static T Part<T>(TestHost host, string path) => (T)host.Get<IEquipmentSystem>().GetPart(path);

    private static void Di(TestHost host, string channel, bool value) => host.Get<SimulatedMotionRuntime>().PresetInput("ivk:Card1:" + channel, value);

    /// <summary>
    /// Returns false when the channel has no handle, so a missing output reads as off instead of
    /// throwing.
    /// </summary>
    private static bool Do(TestHost host, string channel)
        => host.Get<SimulatedMotionRuntime>().TryGetHandle("ivk:Card1:" + channel, out var handle) && ((IDigitalOutput)handle!).Read();

    /// <summary>
    /// Walks stations, then modules, then parts, and returns the first part with the given id;
    /// First throws if none matches. The node is edited in place, so changes reach the declaration
    /// the host starts from.
    /// </summary>
    private static JsonNode PartDecl(JsonNode machine, string id)
        => machine["equipment"]!["stations"]!.AsArray().SelectMany(s => s!["modules"]!.AsArray())
            .SelectMany(m => m!["parts"]!.AsArray()).First(p => (string?)p!["id"] == id)!;

    [Fact]
    public async Task Cylinder_extends_and_retracts_on_its_sensors()
    {
        using var host = await StartAsync();
        var cylinder = Part<ICylinder>(host, "Cyl1");

        // The extend sensor DI1 is set before the command, so the feedback wait completes at once.
        Di(host, "DI1", true);
        var extend = await cylinder.ExtendAsync(CancellationToken.None);
        Assert.Equal(EqpCommandStatus.Succeeded, extend.Status);
        Assert.True(Do(host, "DO0"));
        Assert.Equal(CylinderState.Extended, cylinder.State);

        // The extend sensor must also drop, because both sensors on together is a conflict, as a
        // later test shows.
        Di(host, "DI1", false);
        Di(host, "DI0", true);
        var retract = await cylinder.RetractAsync(CancellationToken.None);
        Assert.Equal(EqpCommandStatus.Succeeded, retract.Status);
        Assert.True(Do(host, "DO1"));
        // Retracting drives DO1 and turns the extend output DO0 off.
        Assert.False(Do(host, "DO0"));
        Assert.Equal(CylinderState.Retracted, cylinder.State);
    }

    [Fact]
    public async Task Cylinder_times_out_after_configured_time_and_is_unknown_before_any_command()
    {
        // The timeout is given as a string parameter; at 150 ms with no sensor set, the extend
        // wait runs out.
        using var host = await StartAsync(m => PartDecl(m, "Cyl1")["params"]!["FeedbackTimeoutMs"] = "150");
        var cylinder = Part<ICylinder>(host, "Cyl1");
        // State is Unknown because no command has been issued yet, even though both sensors read
        // false.
        Assert.Equal(CylinderState.Unknown, cylinder.State);

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var result = await cylinder.ExtendAsync(CancellationToken.None);

        // The 140 ms lower bound tolerates rounding just under 150 ms; the 2500 ms upper bound
        // only catches a hang.
        Assert.InRange(watch.ElapsedMilliseconds, 140, 2500);
        Assert.Equal((EqpCommandStatus.Failed, "FeedbackTimeout"), (result.Status, result.Code));
        // A timeout leaves the state MotionIncomplete rather than returning it to Unknown.
        Assert.Equal(CylinderState.MotionIncomplete, cylinder.State);
    }

    [Fact]
    public async Task Cylinder_with_both_sensors_on_faults_with_conflict()
    {
        using var host = await StartAsync();
        Di(host, "DI0", true);
        Di(host, "DI1", true);

        var result = await Part<ICylinder>(host, "Cyl1").ExtendAsync(CancellationToken.None);

        // Both sensors on is reported as Faulted with a conflict code, which is distinct from the
        // Failed status a timeout gives.
        Assert.Equal((EqpCommandStatus.Faulted, "CylinderFeedbackConflict"), (result.Status, result.Code));
    }

    [Fact]
    public async Task Cylinder_feedback_wait_is_cancelled_not_reported_as_timeout()
    {
        // A 20 s timeout far exceeds the 50 ms token, so only cancellation can end the wait.
        using var host = await StartAsync(m => PartDecl(m, "Cyl1")["params"]!["FeedbackTimeoutMs"] = "20000");
        var cylinder = Part<ICylinder>(host, "Cyl1");
        using var cts = new CancellationTokenSource(50);

        // Cancellation surfaces as an exception rather than a Failed result, yet it leaves the
        // same MotionIncomplete state as a timeout.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cylinder.ExtendAsync(cts.Token).AsTask());
        Assert.Equal(CylinderState.MotionIncomplete, cylinder.State);
    }

    [Fact]
    public async Task Valves_apply_output_without_sensors_and_wait_for_feedback_with_them()
    {
        using var host = await StartAsync();
        // V1 has no sensors, so the command succeeds with code OutputApplied once the output is
        // written, and State follows the command.
        var purge = Part<IProcessValve>(host, "V1");
        var open = await purge.OpenAsync(CancellationToken.None);
        Assert.Equal((EqpCommandStatus.Succeeded, "OutputApplied"), (open.Status, open.Code));
        Assert.True(Do(host, "DO2"));
        Assert.Equal(ProcessValveState.Open, purge.State);

        var vent = Part<IProcessValve>(host, "V2");
        // V2 has sensors; presetting its close sensor DI3 lets the close finish on feedback,
        // giving a code other than OutputApplied.
        Di(host, "DI3", true);
        var close = await vent.CloseAsync(CancellationToken.None);
        Assert.Equal(EqpCommandStatus.Succeeded, close.Status);
        Assert.NotEqual("OutputApplied", close.Code);
        // Closing drives DO4 and clears DO3, so the valve uses separate open and close outputs.
        Assert.True(Do(host, "DO4"));
        Assert.False(Do(host, "DO3"));
        Assert.Equal(ProcessValveState.Closed, vent.State);
    }

    // With one sensor fitted, a command toward the other end is not awaited and the sensor, not the command, gives the state.
    [Theory]
    [InlineData("CloseSensor", "DI2", false, ProcessValveState.Open)]
    [InlineData("OpenSensor", "DI3", true, ProcessValveState.Closed)]
    public async Task One_sensor_valve_state_follows_its_sensor(string removedPort, string sensor, bool open, ProcessValveState expected)
    {
        // Removing one sensor port leaves V2 with a single sensor. Worked case: with CloseSensor
        // removed and the open sensor DI2 on, CloseAsync returns OutputApplied, yet State stays
        // Open because the remaining sensor reports open.
        using var host = await StartAsync(m =>
        {
            var ports = PartDecl(m, "V2")["ports"]!.AsArray();
            ports.Remove(ports.First(p => (string?)p!["key"] == removedPort));
        });
        var valve = Part<IProcessValve>(host, "V2");
        Di(host, sensor, true);

        var result = open ? await valve.OpenAsync(CancellationToken.None) : await valve.CloseAsync(CancellationToken.None);

        Assert.Equal((EqpCommandStatus.Succeeded, "OutputApplied"), (result.Status, result.Code));
        Assert.Equal(expected, valve.State);
    }

    [Fact]
    public async Task Pump_without_running_input_follows_command_until_fault_input()
    {
        using var host = await StartAsync();
        var pump = Part<IVacPump>(host, "P1");

        // P1 has no Running port, so the start returns OutputApplied and State follows the
        // command.
        var result = await pump.StartAsync(CancellationToken.None);

        Assert.Equal((EqpCommandStatus.Succeeded, "OutputApplied"), (result.Status, result.Code));
        Assert.True(Do(host, "DO5"));
        Assert.Equal(VacPumpState.Running, pump.State);
        // Setting the fault input DI5 turns the state to Faulted immediately, without any new
        // command.
        Di(host, "DI5", true);
        Assert.Equal(VacPumpState.Faulted, pump.State);
    }

    [Fact]
    public async Task Rejected_output_write_faults_the_command_and_keeps_the_previous_command()
    {
        using var host = await StartAsync();
        var cylinder = Part<ICylinder>(host, "Cyl1");
        var pump = Part<IVacPump>(host, "P1");
        // With the runtime marked uninitialised, output writes are rejected, and each part turns
        // this into a Faulted result with its own code.
        host.Get<SimulatedMotionRuntime>().IsInitialized = false;

        var extend = await cylinder.ExtendAsync(CancellationToken.None);
        var start = await pump.StartAsync(CancellationToken.None);

        Assert.Equal((EqpCommandStatus.Faulted, "CylinderOutputFailed"), (extend.Status, extend.Code));
        Assert.Contains("写入被硬件拒绝", extend.Message);
        Assert.Equal((EqpCommandStatus.Faulted, "VacPumpOutputFailed"), (start.Status, start.Code));
        // The pump stays Stopped because the rejected start does not replace the previous command.
        Assert.Equal(VacPumpState.Stopped, pump.State);
    }

    [Fact]
    public async Task Pump_running_feedback_overrides_command_and_fault_overrides_feedback()
    {
        // Adds a Running feedback port on DI6, after which the pump state comes from that input
        // rather than from the command.
        using var host = await StartAsync(m => PartDecl(m, "P1")["ports"]!.AsArray().Add(JsonNode.Parse(
            """{"key":"Running","resource":{"kind":"DigitalInput","key":"ivk:Card1:DI6"}}""")));
        var pump = Part<IVacPump>(host, "P1");

        await pump.StartAsync(CancellationToken.None);
        // The pump was started but DI6 is still false, so the feedback wins and the state reads
        // Stopped.
        Assert.Equal(VacPumpState.Stopped, pump.State);
        Di(host, "DI6", true);
        Assert.Equal(VacPumpState.Running, pump.State);
        Di(host, "DI5", true);
        Assert.Equal(VacPumpState.Faulted, pump.State);
    }

    [Fact]
    public async Task Linear_gauge_reads_signal_as_pascal()
    {
        using var host = await StartAsync();
        var gauge = Part<IVacGauge>(host, "G1");

        // G1 converts linearly: 2.5 on AI0 reads as 2.5 Pa.
        host.Get<SimulatedMotionRuntime>().PresetAnalog("ivk:Card1:AI0", 2.5);
        Assert.Equal(2.5, gauge.Pressure.Pascal);
        Assert.True(gauge.IsValid);

        // A negative signal marks the reading invalid.
        host.Get<SimulatedMotionRuntime>().PresetAnalog("ivk:Card1:AI0", -1);
        Assert.False(gauge.IsValid);
    }

    [Fact]
    public async Task Log10_gauge_converts_volts_and_rejects_zero()
    {
        using var host = await StartAsync();
        var gauge = Part<IVacGauge>(host, "G2");

        // G2 uses a log10 conversion: 5 V on AI1 gives 100 Pa, compared to 9 decimal places
        // because the result is computed in floating point.
        host.Get<SimulatedMotionRuntime>().PresetAnalog("ivk:Card1:AI1", 5);
        Assert.Equal(100, gauge.Pressure.Pascal, 9);
        Assert.True(gauge.IsValid);

        // Zero volts is invalid: IsValid reports false, and reading Pressure throws instead of
        // returning a value.
        host.Get<SimulatedMotionRuntime>().PresetAnalog("ivk:Card1:AI1", 0);
        Assert.False(gauge.IsValid);
        Assert.Contains("电压无效", Assert.Throws<InvalidOperationException>(() => gauge.Pressure).Message);
    }
}
