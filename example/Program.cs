// The platform's part of the example: composes the plug-in with the stand-in platform services, as
// the platform does, and dispatches one operator command per input line.
using System.Globalization;
using BRAVANIA.Core.Hardware;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.States;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Host;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Motion.Events;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.CfgCenter;
using BRAVANIA.Plugin.SDK.Registration;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Equipment.Engineering;
using Plugin.Platform.Equipment.Nodes;
using Plugin.Platform.Equipment.Services;
using Plugin.Platform.Equipment.ViewModels;
using Prism.Events;

// Two positional arguments are required, the machine definition and the flow project; the optional
// third names the state folder and defaults to "state". Exit code 2 reports wrong usage before any
// service is built.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example <machine.json> <flows.json> [state folder]");
    return 2;
}

var services = new ServiceCollection();
services.AddBravaniaPlatform(args[0], args[1], args.Length > 2 ? args[2] : "state");
// Registers the plug-in's types from the assembly that contains EquipmentRuntime, next to the
// platform services added above.
services.AddPlugin(typeof(EquipmentRuntime).Assembly);
// The platform's endpoint directory resolves ivk:Sim keys through the plug-in's registry.
services.AddSingleton<Func<HardwareResourceKeyKind, string, object?>>(sp =>
    (kind, name) => sp.GetRequiredService<SimEndpointRegistry>().TryCreate(kind, name, out var endpoint) ? endpoint : null);
// The provider is disposed when the top-level program returns, which happens only after the
// background tasks have been awaited.
using var provider = services.BuildServiceProvider();
var host = new Host(provider);

string? line;
// Reads commands until input ends. Blank lines and lines whose first word starts with '#' are
// skipped without echo, and "quit" leaves the loop early, still waiting for background work.
while ((line = Console.ReadLine()) is not null)
{
    var words = Split(line);
    if (words.Count == 0 || words[0].StartsWith('#')) continue;
    if (words[0] == "quit") break;
    // Echoes the trimmed command so the output shows which command produced the lines that follow
    // it.
    Console.WriteLine("> " + line.Trim());
    try
    {
        // An exception from any command is printed and the loop goes on with the next line, so one
        // failing command does not end the session.
        await host.DispatchAsync(words);
    }
    catch (Exception exception)
    {
        Console.WriteLine("error: " + exception.Message);
    }
}
// Commands such as run and waitdi leave tasks running after their line is handled; waiting here
// keeps the provider alive and their output coming until they end.
await host.WaitBackgroundAsync();
return 0;

// Splits on whitespace, keeping a double-quoted span as one word without its quotes: handle A1 "x
// y" gives [handle, A1, x y]. An unclosed quote matches as a bare token, so "abc stays a word with
// its quote.
static List<string> Split(string line)
{
    var words = new List<string>();
    foreach (var part in System.Text.RegularExpressions.Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
    {
        var match = (System.Text.RegularExpressions.Match)part;
        // Group 1 succeeds only for the quoted alternative; otherwise group 2 holds the bare
        // token.
        words.Add(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value);
    }
    return words;
}

/// <summary>
/// Maps the first word of a command to a platform or plug-in call. Every property resolves its
/// service from the provider on each access instead of caching it.
/// </summary>
internal sealed class Host(IServiceProvider provider)
{
    /// <summary>
    /// Tasks started by Background; they are only added, and WaitBackgroundAsync awaits all of them
    /// at the end.
    /// </summary>
    private readonly List<Task> _background = [];
    private IEquipmentSystem System => provider.GetRequiredService<IEquipmentSystem>();
    private SimulatedMotionRuntime Motion => provider.GetRequiredService<SimulatedMotionRuntime>();
    private StateBehaviorExecutor Executor => provider.GetRequiredService<StateBehaviorExecutor>();
    private IStateFlowRunner Runner => provider.GetRequiredService<IStateFlowRunner>();
    /// <summary>
    /// Throws when no flow project is loaded; handle and apply depend on it.
    /// </summary>
    private FlowProject Project => provider.GetRequiredService<IFlowProjectHost>().CurrentProject ?? throw new InvalidOperationException("未加载流程工程。");

    public Task WaitBackgroundAsync() => Task.WhenAll(_background);

    public async Task DispatchAsync(IReadOnlyList<string> w)
    {
        // Arg throws for a missing required argument, which the input loop prints; Opt returns
        // null so the caller can choose a default.
        string Arg(int i) => i < w.Count ? w[i] : throw new ArgumentException($"命令 {w[0]} 缺少参数。");
        string? Opt(int i) => i < w.Count ? w[i] : null;
        switch (w[0])
        {
            case "init": await InitAsync(); break;
            case "state": PrintState(); break;
            // Without a filter word, an empty string is passed to FindParts.
            case "parts": foreach (PartBase part in System.FindParts(Opt(1) ?? "")) Console.WriteLine($"  {part.Path} : {part.GetType().Name}"); break;
            // Only the value "1" presets true; any other second word presets false.
            case "di": PresetDigital(Arg(1), Arg(2) == "1"); Console.WriteLine($"  {Arg(1)} = {Arg(2)}"); break;
            // The value is parsed with the invariant culture, so "0.5" reads the same under any
            // locale.
            case "ai": Motion.PresetAnalog(Arg(1), double.Parse(Arg(2), CultureInfo.InvariantCulture)); Console.WriteLine($"  {Arg(1)} = {Arg(2)}"); break;
            case "io": Console.WriteLine($"  {Arg(1)} = {ReadIo(Arg(1))}"); break;
            // The part is looked up again after the command completes, so the printed state is the
            // one after the motion. Part throws when the path is not an ICylinder.
            case "extend": Print(await Part<ICylinder>(Arg(1)).ExtendAsync(CancellationToken.None), Part<ICylinder>(Arg(1)).State); break;
            case "retract": Print(await Part<ICylinder>(Arg(1)).RetractAsync(CancellationToken.None), Part<ICylinder>(Arg(1)).State); break;
            case "open": Print(await Part<IProcessValve>(Arg(1)).OpenAsync(CancellationToken.None), Part<IProcessValve>(Arg(1)).State); break;
            case "close": Print(await Part<IProcessValve>(Arg(1)).CloseAsync(CancellationToken.None), Part<IProcessValve>(Arg(1)).State); break;
            case "pump":
                var pump = Part<IVacPump>(Arg(1));
                // Any second word other than "start" stops the pump.
                Print(Arg(2) == "start" ? await pump.StartAsync(CancellationToken.None) : await pump.StopAsync(CancellationToken.None), pump.State);
                break;
            case "pressure": PrintPressure(Part<IVacGauge>(Arg(1))); break;
            case "apply": Apply(); break;
            case "reset": Print(await Runner.RunResetAsync(CancellationToken.None)); PrintState(); break;
            // RunProductionAsync returns only when the run ends, so it runs in the background and
            // prints its own result. After 100 ms the state is printed to show the run underway,
            // and the loop stays free for pause, resume or stop.
            case "run": Background("run " + Arg(1), async () => { Print(await Runner.RunProductionAsync(StartContext(Arg(1)), CancellationToken.None)); PrintState(); }); await Task.Delay(100); PrintState(); break;
            case "pause": await Runner.PauseProductionAsync(CancellationToken.None); PrintState(); break;
            case "resume": await Runner.ResumeProductionAsync(CancellationToken.None); PrintState(); break;
            case "stop": await Runner.StopProductionAsync(CancellationToken.None); PrintState(); break;
            // Without an argument the fault is reported with an empty source.
            case "fault": System.ReportFault(Opt(1) ?? "", AbortReason.StationFaulted); PrintState(); break;
            // Prints whether the emergency-stop latch is set once the report has been made.
            case "estop": System.ReportEmergencyStop(Opt(1)); Console.WriteLine($"  latch active: {provider.GetRequiredService<EmergencyStopLatch>().IsActive}"); PrintState(); break;
            // The decision is parsed case-insensitively from the enum name; an unknown name throws
            // and the loop prints it.
            case "safety": await System.ApplySafetyViolationAsync(new SafetyCheckResult { Decision = Enum.Parse<SafetyDecision>(Arg(1), true), Message = "operator: safety " + Arg(1) }); PrintState(); break;
            // Publishes the applied-point-set event straight on the aggregator for the setup named
            // by the argument.
            case "point-set": provider.GetRequiredService<IEventAggregator>().GetEvent<PubSubEvent<PointSetAppliedEvent>>().Publish(new PointSetAppliedEvent(new SetupRef(Arg(1)))); PrintState(); break;
            // The expected value is true unless the second word is "0"; a missing timeout becomes
            // 0.
            case "waitdi": WaitDi(Arg(1), Opt(2) != "0", int.Parse(Opt(3) ?? "0", CultureInfo.InvariantCulture)); break;
            case "export": provider.GetRequiredService<IOfflineEngineeringExportService>().Export(Arg(1)); Console.WriteLine($"  written {Arg(1)}"); break;
            case "endpoints":
                // Endpoints come from a fresh capture of the active machine definition together
                // with the argument; each is printed as endpoint text and address text.
                foreach (var endpoint in HardwareEndpointCatalog.Build(provider.GetRequiredService<IActiveMachineDefinition>().Capture(), Arg(1)))
                    Console.WriteLine($"  {PartPortBindingViewModel.FormatEndpointText(endpoint)} | {PartPortBindingViewModel.BuildAddressText(endpoint)}");
                break;
            case "cfg-status":
                // Flattens every registered status provider into one status per step id.
                foreach (var status in provider.GetServices<ICfgStepStatusProvider>().SelectMany(p => p.StepIds.Select(p.GetStatus)))
                    Console.WriteLine($"  {status.StepId}: {status.State} ({status.Count})");
                break;
            case "vars": foreach (var (path, value) in provider.GetRequiredService<InMemoryVariableEditor>().Values) Console.WriteLine($"  {path} = {value}"); break;
            case "alarms": foreach (var alarm in provider.GetRequiredService<InMemoryAlarmSystem>().Active) Console.WriteLine($"  {alarm.AlarmId} [{alarm.Level}] {alarm.Message?.Text}"); break;
            // Arguments are the alarm id, then the flow id as a Guid; a new run id is generated on
            // each call and no inputs are passed.
            case "handle": Print(await Executor.RunAlarmHandlingAsync(new AlarmHandlingStartContext { ProjectId = Project.Id, ProjectVersion = Project.Version, FlowId = Guid.Parse(Arg(2)), FlowRunId = Guid.NewGuid(), AlarmId = Arg(1), Inputs = new Dictionary<string, object?>() }, CancellationToken.None)); break;
            case "shutdown": Print(await Executor.RunSoftwareShutdownAsync(new SoftwareShutdownStartContext { Reason = "operator" }, CancellationToken.None)); break;
            default: Console.WriteLine($"  unknown command {w[0]}"); break;
        }
    }

    /// <summary>
    /// Initializes and then starts each participant before moving to the next, in the order the
    /// container returns them, and runs software startup only after all are started. An exception
    /// from a participant stops the rest and the startup.
    /// </summary>
    private async Task InitAsync()
    {
        foreach (var participant in provider.GetServices<IBravaniaRuntimeParticipant>())
        {
            await participant.InitializeAsync(CancellationToken.None);
            await participant.StartAsync(CancellationToken.None);
            Console.WriteLine($"  {participant.Descriptor.Id} started");
        }
        Print(await Executor.RunSoftwareStartupAsync(new SoftwareStartupStartContext(), CancellationToken.None));
    }

    private void PrintState()
    {
        var activation = provider.GetRequiredService<IMachineActivationService>();
        // Prints the active activation id or, when there is none, the block reason.
        Console.WriteLine($"  activation: {activation.ActiveActivation?.ActivationId.ToString() ?? "blocked: " + activation.BlockReason}");
        var run = provider.GetRequiredService<StateRunJournal>().Current;
        // The last run is printed only once the journal holds one.
        if (run is not null) Console.WriteLine($"  last run: {run.State} {run.Status} {run.Reason}");
        var equipment = System.Equipment;
        Console.WriteLine($"  equipment {equipment.Name}: {equipment.StateMachine.CurrentState}");
        foreach (var station in equipment.Stations)
        {
            Console.WriteLine($"    station {station.Key}: {station.StateMachine.CurrentState}");
            foreach (var module in station.Modules)
                Console.WriteLine($"      module {module.Path}: {module.StateMachine.CurrentState}");
        }
    }

    /// <summary>
    /// A missing part and a part of another type both give null from the cast and are reported with
    /// the same message.
    /// </summary>
    private T Part<T>(string path) where T : class
        => System.GetPart(path) as T ?? throw new InvalidOperationException($"部件 {path} 不是 {typeof(T).Name}。");

    private static void Print(EqpCommandResult result, object state)
        => Console.WriteLine($"  {result.Status} {result.Code} {result.Message} -> state {state}");

    private static void Print(StateFlowRunResult result)
        => Console.WriteLine($"  {(result.Success ? "ok" : "failed")}: {result.Error ?? result.Message}");

    private static void PrintPressure(IVacGauge gauge)
    {
        // A reading that throws InvalidOperationException is printed as its validity and message
        // instead of a value.
        try { Console.WriteLine($"  {gauge.Pressure.Pascal.ToString(CultureInfo.InvariantCulture)} Pa, valid {gauge.IsValid}"); }
        catch (InvalidOperationException exception) { Console.WriteLine($"  valid {gauge.IsValid}: {exception.Message}"); }
    }

    private void PresetDigital(string key, bool value)
    {
        // Keys starting with ivk:Sim: in any case go to the plug-in's simulated input through the
        // endpoint directory, with the cast requiring a SimDigitalInput there; every other key is
        // preset on the motion runtime.
        if (key.StartsWith("ivk:Sim:", StringComparison.OrdinalIgnoreCase))
            ((SimDigitalInput)provider.GetRequiredService<IEndpointDirectory>().Di(key)).Preset(value);
        else
            Motion.PresetInput(key, value);
    }

    /// <summary>
    /// Digital handles read as 1 or 0 and analog handles as their value; any other handle kind
    /// prints its name. An unknown key throws.
    /// </summary>
    private object ReadIo(string key) => Motion.TryGetHandle(key, out var handle) ? handle switch
    {
        IDigitalInput input => input.Read() ? 1 : 0,
        IDigitalOutput output => output.Read() ? 1 : 0,
        IAnalogInput analog => analog.Read(),
        IAnalogOutput analog => analog.Read(),
        _ => handle!.Name
    } : throw new InvalidOperationException($"端点 {key} 不存在。");

    /// <summary>
    /// Describes the current project by id, version, flow names keyed by id and the flows that the
    /// raw-endpoint policy flags. Warnings and errors are printed, and the snapshot is applied only
    /// when validation passes; ToDictionary throws on a repeated flow id.
    /// </summary>
    private void Apply()
    {
        var project = Project;
        var descriptor = new StateFlowProjectDescriptor
        {
            ProjectId = project.Id,
            ProjectVersion = project.Version,
            Flows = project.AllFlows.ToDictionary(flow => flow.Id, flow => flow.Name),
            RawEndpointFlowIds = FlowRawEndpointPolicy.FindUnsafeFlowIds(project)
        };
        var bindings = provider.GetRequiredService<IStateFlowBindingService>();
        var validation = bindings.Validate(descriptor);
        foreach (var warning in validation.Warnings) Console.WriteLine("  warning: " + warning);
        foreach (var error in validation.Errors) Console.WriteLine("  error: " + error);
        if (validation.IsValid)
            Console.WriteLine("  applied snapshot " + bindings.Apply(descriptor).SnapshotId);
    }

    /// <summary>
    /// Requires an active activation and an applied binding snapshot, and starts the flow bound to
    /// the Running slot; the indexer throws when that slot is missing. The same activation id is
    /// written into the process-start binding, and the correlation id is 32 hex digits from the "N"
    /// format.
    /// </summary>
    private ProductionStartContext StartContext(string jobId)
    {
        var activation = provider.GetRequiredService<IMachineActivationService>().ActiveActivation
            ?? throw new InvalidOperationException("机器没有活动配置。");
        var snapshot = provider.GetRequiredService<IStateFlowBindingService>().ActiveSnapshot
            ?? throw new InvalidOperationException("尚未应用流程绑定。");
        return new ProductionStartContext
        {
            ActivationId = activation.ActivationId,
            FlowBindingSnapshotId = snapshot.SnapshotId,
            FlowId = snapshot.FlowSlots[EquipmentState.Running].FlowId,
            Production = new ProductionStartContext.ProductionInfo { JobId = jobId, CorrelationId = Guid.NewGuid().ToString("N") },
            ProcessStart = new ProductionStartContext.ProcessStartInfo { Binding = new ProductionStartContext.ProcessStartBinding { ActivationId = activation.ActivationId } }
        };
    }

    /// <summary>
    /// The node is configured and then executed in the background with an empty FlowContext, and
    /// its result is printed when it completes.
    /// </summary>
    private void WaitDi(string key, bool expected, int timeoutMs)
    {
        // Created through the container, as the flow engine creates a node from its registration.
        var node = provider.GetRequiredService<OnlineInteractionWaitDiNode>();
        node.DiKey = key;
        node.ExpectedValue = expected;
        node.TimeoutMs = timeoutMs;
        Background("waitdi " + key, async () =>
        {
            var result = await node.ExecuteAsync(new FlowContext());
            Console.WriteLine($"  waitdi {key}: {(result.Success ? "success" : "failed: " + result.Error)}");
        });
    }

    /// <summary>
    /// Exceptions from the work are printed under its name, so the stored task does not fault and
    /// WaitBackgroundAsync does not throw for them.
    /// </summary>
    private void Background(string name, Func<Task> work)
        => _background.Add(Task.Run(async () =>
        {
            try { await work(); }
            catch (Exception exception) { Console.WriteLine($"  {name}: error: {exception.Message}"); }
        }));
}
