/*
 * Tests the online interaction options and the wait-for-digital-input node against a TestHost
 * whose machine JSON is edited before start. Host sets the material request mode and the pulse
 * timeout. WaitDi configures the OnlineInteractionWaitDiNode and runs it with an empty
 * FlowContext, and Di presets the simulated card input that the node watches. In level mode the
 * wait succeeds as soon as the input holds the expected value. In pulse mode the input must first
 * leave that value and then return. Timing checks allow a few milliseconds below the timeout and
 * set a generous ceiling that only catches a hang.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Host;
using BRAVANIA.Variable.Models;
using Plugin.Platform.Equipment.Nodes;
using Plugin.Platform.Equipment.Services;

namespace Plugin.Platform.Equipment.Tests;

public sealed class OnlineInteractionTests
{
    /// <summary>
    /// Card input that most tests watch; Di writes to this same key through the simulated runtime,
    /// so the two must agree.
    /// </summary>
    private const string Key = "ivk:Card1:DI4";
    /// <summary>
    /// Variable path prefix under which start-up publishes the options; the first test strips it to
    /// compare bare option names.
    /// </summary>
    private const string Prefix = "Equipment/OnlineInteraction/";

    /// <summary>
    /// Edits the OnlineInteraction section before start; the defaults Level and 2000 equal the
    /// values the first test expects from an unedited host.
    /// </summary>
    private static TestHost Host(string mode = "Level", int pulseTimeoutMs = 2000) => new(m =>
    {
        m["OnlineInteraction"]!["materialRequestMode"] = mode;
        m["OnlineInteraction"]!["pulseWaitTimeoutMs"] = pulseTimeoutMs;
    });

    /// <summary>
    /// A timeoutMs of 0 is passed through unchanged; the level test without an override shows the
    /// node then uses its own default rather than failing at once.
    /// </summary>
    private static Task<FlowNodeResult> WaitDi(TestHost host, string key, bool expected = true, int timeoutMs = 0, CancellationToken ct = default)
    {
        var node = host.Get<OnlineInteractionWaitDiNode>();
        node.DiKey = key;
        node.ExpectedValue = expected;
        node.TimeoutMs = timeoutMs;
        return node.ExecuteAsync(new FlowContext(), ct);
    }

    private static void Di(TestHost host, bool value) => host.Get<SimulatedMotionRuntime>().PresetInput(Key, value);

    [Fact]
    public async Task Start_publishes_the_options_as_variables()
    {
        using var host = new TestHost();
        await host.StartAsync();

        // Only variables under the prefix are kept, keyed by the remainder, so other variables in
        // the editor do not affect the equality.
        var values = host.Get<InMemoryVariableEditor>().Values.Where(v => v.Key.StartsWith(Prefix))
            .ToDictionary(v => v.Key[Prefix.Length..], v => v.Value);
        Assert.Equal(new Dictionary<string, object?>
        {
            ["MaterialRequestMode"] = "Level",
            ["FlowDirection"] = "Forward",
            ["CompletionSignalPathCount"] = 1,
            ["PulseWaitTimeoutMs"] = 2000,
            ["IsPulseMode"] = false,
        }, values);
    }

    [Fact]
    public async Task Second_publication_updates_existing_variables()
    {
        using var host = Host(mode: "Pulse");
        var editor = host.Get<InMemoryVariableEditor>();
        // Registering the variables with their old defaults first checks that start overwrites
        // existing values instead of skipping variables that already exist.
        editor.Register(new VariableDef { Path = Prefix + "MaterialRequestMode", Type = VarType.String, DefaultValue = "Level" });
        editor.Register(new VariableDef { Path = Prefix + "IsPulseMode", Type = VarType.Bool, DefaultValue = false });

        await host.StartAsync();

        Assert.Equal("Pulse", editor.Values[Prefix + "MaterialRequestMode"]);
        Assert.Equal(true, editor.Values[Prefix + "IsPulseMode"]);
    }

    [Fact]
    public async Task Invalid_options_fail_start()
    {
        // A 50 ms pulse timeout fails validation, so StartAsync throws InvalidDataException
        // instead of publishing the options.
        using var host = Host(pulseTimeoutMs: 50);

        var error = await Assert.ThrowsAsync<InvalidDataException>(host.StartAsync);
        Assert.Contains("联机交互参数无效", error.Message);
    }

    [Fact]
    public async Task Level_wait_succeeds_on_a_set_card_or_sim_input()
    {
        using var host = Host();
        Di(host, true);
        ((SimDigitalInput)host.Get<IEndpointDirectory>().Di("ivk:Sim:ValveSim")).Preset(true);

        // Both inputs were preset to true before either wait starts, so in level mode each wait
        // returns success at once.
        Assert.True((await WaitDi(host, Key)).Success);
        Assert.True((await WaitDi(host, "ivk:Sim:ValveSim")).Success);
    }

    [Theory]
    [InlineData("", "未选择输入点")]
    [InlineData("ivk:Card1:DI99", "未找到数字输入 'ivk:Card1:DI99'")]
    public async Task Wait_without_a_resolvable_key_fails(string key, string message)
    {
        using var host = Host();

        // An empty key and a key with no endpoint both come back as failed results that carry a
        // message, not as exceptions.
        var result = await WaitDi(host, key);

        Assert.False(result.Success);
        Assert.Contains(message, result.Error);
    }

    [Fact]
    public async Task Level_wait_uses_the_override_timeout()
    {
        using var host = Host();
        // The 140 ms lower bound tolerates timer rounding just under the 150 ms override; the 4000
        // ms ceiling only guards against a hang.
        var watch = Stopwatch.StartNew();

        var result = await WaitDi(host, Key, timeoutMs: 150);

        Assert.InRange(watch.ElapsedMilliseconds, 140, 4000);
        Assert.False(result.Success);
        Assert.Contains("联机电平输入", result.Error);
        Assert.Contains("等待超时", result.Error);
    }

    // Level mode without override waits its own default, not PulseWaitTimeoutMs.
    [Fact]
    public async Task Level_wait_without_override_outlasts_the_pulse_timeout()
    {
        using var host = Host(pulseTimeoutMs: 100);

        var wait = WaitDi(host, Key);
        // 400 ms is four times the 100 ms pulse timeout, so a wait that finished by now would mean
        // level mode had borrowed that timeout.
        await Task.Delay(400);
        Assert.False(wait.IsCompleted);
        Di(host, true);

        Assert.True((await wait).Success);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Pulse_wait_needs_the_input_to_leave_the_expected_value_and_come_back(bool expected)
    {
        using var host = Host(mode: "Pulse");
        // The input already holds the expected value before the wait starts; in pulse mode that
        // alone must not complete the wait.
        Di(host, expected);

        var wait = WaitDi(host, Key, expected);
        await Task.Delay(150);
        Assert.False(wait.IsCompleted);
        // The opposite value stays in place for 200 ms before the expected value is restored, and
        // that round trip forms the pulse.
        Di(host, !expected);
        await Task.Delay(200);
        Di(host, expected);

        Assert.True((await wait).Success);
    }

    [Fact]
    public async Task Pulse_wait_times_out_after_the_pulse_timeout()
    {
        // No override is passed, so pulse mode takes its limit from pulseWaitTimeoutMs, here 150
        // ms.
        using var host = Host(mode: "Pulse", pulseTimeoutMs: 150);
        var watch = Stopwatch.StartNew();

        var result = await WaitDi(host, Key);

        Assert.InRange(watch.ElapsedMilliseconds, 140, 4000);
        Assert.False(result.Success);
        Assert.Contains("联机脉冲输入", result.Error);
    }

    [Fact]
    public async Task Cancelled_wait_fails_as_cancelled()
    {
        using var host = Host();
        // The token fires after 50 ms with no input set; the node returns a failed result with a
        // cancellation message rather than throwing.
        using var cts = new CancellationTokenSource(50);

        var result = await WaitDi(host, Key, ct: cts.Token);

        Assert.False(result.Success);
        Assert.Contains("已取消", result.Error);
    }
}
