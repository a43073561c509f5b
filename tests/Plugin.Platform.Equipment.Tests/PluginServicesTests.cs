/*
 * Tests the plugin's shared services through TestHost: the action binding store, the state-machine
 * registry, station action hosting, the part resolver, the simulated ValveSim endpoints with their
 * safety checks, and the equipment system lookups. Some tests use an unstarted host to check
 * behavior before initialization. Others start the host through Started so that the equipment tree
 * built from the machine declaration exists. The local Machine record and Driver class give the
 * registries objects with a settable id, domain and availability.
 */
using BRAVANIA.Core.Hardware;
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Resources;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Equipment.States;
using BRAVANIA.Host;
using Plugin.Platform.Equipment.Services;
using Bindings = System.Collections.Generic.Dictionary<BRAVANIA.Equipment.Actions.EquipmentActionKey, BRAVANIA.Equipment.Actions.EquipmentActionBinding>;
using Snapshot = System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyDictionary<BRAVANIA.Equipment.Actions.EquipmentActionKey, BRAVANIA.Equipment.Actions.EquipmentActionBinding>>;

namespace Plugin.Platform.Equipment.Tests;

public sealed class PluginServicesTests
{
    /// <summary>
    /// Two action keys, each used both as a dictionary key and as the content of its binding.
    /// </summary>
    private static readonly EquipmentActionKey Clamp = new("Clamp"), Vent = new("Vent");

    /// <summary>
    /// Gives the registry a MachineId to index on and a Domain to filter by.
    /// </summary>
    private sealed record Machine(string MachineId, string Domain) : IDeviceStateMachine;

    /// <summary>
    /// IsAvailable can be flipped so a test can show that system health tracks driver availability.
    /// </summary>
    private sealed class Driver : IDriver
    {
        public bool IsAvailable { get; set; } = true;
    }

    private static async Task<TestHost> Started()
    {
        var host = new TestHost();
        await host.StartAsync();
        return host;
    }

    [Fact]
    public void Binding_store_replaces_all_adds_missing_gets_and_sets_state()
    {
        using var host = new TestHost();
        var store = host.Get<IEquipmentActionBindingStore>();
        // This snapshot is replaced as a whole by the next call, so EQ-02 ends with no bindings.
        store.ReplaceAll(new Snapshot { ["EQ-02"] = new Bindings { [Vent] = new(Vent) } });

        store.ReplaceAll(new Snapshot { ["EQ-01"] = new Bindings { [Clamp] = new(Clamp) } });
        // TryAddMissing adds only when the key is absent: Vent is new and is added, while Clamp
        // already exists and keeps its original binding.
        Assert.True(store.TryAddMissing("EQ-01", Vent, new(Vent)));
        Assert.False(store.TryAddMissing("EQ-01", Clamp, new(Clamp, EquipmentActionState.Unbound)));
        // SetState changes an existing binding in place; the later assertion sees Vent as Unbound.
        store.SetState("EQ-01", Vent, EquipmentActionState.Unbound);

        Assert.True(store.TryGetBinding("EQ-01", Clamp, out var clamp));
        Assert.Equal(new EquipmentActionBinding(Clamp), clamp);
        Assert.Equal(new EquipmentActionBinding(Vent, EquipmentActionState.Unbound), store.GetBindings("EQ-01")[Vent]);
        // An id whose bindings were replaced away yields an empty collection rather than throwing.
        Assert.Empty(store.GetBindings("EQ-02"));
    }

    [Fact]
    public void Binding_store_rejects_an_empty_key_and_a_snapshot_with_a_null_binding_leaves_it_unchanged()
    {
        using var host = new TestHost();
        var store = host.Get<IEquipmentActionBindingStore>();
        store.ReplaceAll(new Snapshot { ["EQ-01"] = new Bindings { [Clamp] = new(Clamp) } });

        // A whitespace-only action key is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.TryGetBinding("EQ-01", new(" "), out _));
        // A snapshot containing a null binding throws before anything is replaced, so the earlier
        // EQ-01 snapshot survives.
        Assert.Throws<ArgumentNullException>(() => store.ReplaceAll(new Snapshot { ["EQ-02"] = new Bindings { [Vent] = null! } }));

        Assert.Equal([Clamp], store.GetBindings("EQ-01").Keys);
    }

    [Fact]
    public void State_machine_registry_registers_finds_unregisters_and_filters_by_domain()
    {
        using var host = new TestHost();
        var registry = host.Get<IStateMachineRegistry>();
        // The two machines sit in different domains, so GetByDomain can be shown to return only
        // the matching one.
        Machine a = new("A", "Vacuum"), b = new("B", "Motion");

        registry.Register(a);
        registry.Register(b);

        Assert.Same(a, registry.Find("A"));
        Assert.Equal([b], registry.GetByDomain("Motion"));
        // Unregister reports whether anything was removed: true the first time, false once A is
        // gone.
        Assert.True(registry.Unregister("A"));
        Assert.Null(registry.Find("A"));
        Assert.False(registry.Unregister("A"));
    }

    [Fact]
    public void State_machine_registry_refuses_a_duplicate_machine_id()
    {
        using var host = new TestHost();
        var registry = host.Get<IStateMachineRegistry>();
        var first = new Machine("A", "Vacuum");
        registry.Register(first);

        // Ids must be unique across domains: a second machine with id A is refused, and the first
        // one stays registered.
        Assert.Throws<InvalidOperationException>(() => registry.Register(new Machine("A", "Motion")));
        Assert.Same(first, registry.Find("A"));
    }

    [Fact]
    public async Task Station_binds_one_action_implementation_and_replaces_its_actions()
    {
        using var host = await Started();
        // The station is cast to IEquipmentActionHost to reach the action binding members.
        var station = (IEquipmentActionHost)host.Get<IEquipmentSystem>().GetStation("S1");
        var implementation = new object();
        var actions = new EquipmentActionSet([new EquipmentAction(Clamp, "Clamp", null, (_, _) => default)]);

        // Binding the same object twice is accepted, so a repeated bind with one implementation
        // does nothing.
        station.BindActionImplementation(implementation);
        station.BindActionImplementation(implementation);
        station.ReplaceActions(actions);

        // The action owner is the station key, S1.
        Assert.Equal("S1", station.ActionOwner);
        Assert.Same(implementation, station.ActionImplementation);
        Assert.Same(actions, station.Actions);
    }

    [Fact]
    public async Task Station_refuses_rebinding_to_another_implementation()
    {
        using var host = await Started();
        var station = (IEquipmentActionHost)host.Get<IEquipmentSystem>().GetStation("S1");
        var implementation = new object();
        station.BindActionImplementation(implementation);

        // A different object is refused, and the first binding stays in place.
        Assert.Throws<InvalidOperationException>(() => station.BindActionImplementation(new object()));
        Assert.Same(implementation, station.ActionImplementation);
    }

    [Fact]
    public async Task Part_resolver_lists_the_current_tree_and_resolves_by_path()
    {
        using var host = new TestHost();
        var resolver = host.Get<IResourceResolver<PartBase>>();
        // Before start the equipment tree is empty, so the resolver lists no rows.
        Assert.Empty(resolver.Rows());
        await host.StartAsync();

        // After start the declaration yields seven parts; the first row is Cyl1 with its display
        // name and kind.
        Assert.Equal(7, resolver.Rows().Count());
        Assert.Equal(new ResourceRow("Cyl1", "Clamp cylinder", "Part"), resolver.Rows().First());
        // Resolve matches paths regardless of case: g2 returns the same object as the G2 part.
        Assert.Same(host.Get<IEquipmentSystem>().GetPart("G2"), resolver.Resolve("g2"));
    }

    [Fact]
    public async Task Part_resolver_rejects_an_unknown_path()
    {
        using var host = await Started();
        var resolver = host.Get<IResourceResolver<PartBase>>();

        // Resolve throws on an unknown path, whereas TryResolveObject returns null for it.
        Assert.Throws<InvalidOperationException>(() => resolver.Resolve("Cyl9"));
        Assert.Null(resolver.TryResolveObject("Cyl9"));
    }

    [Fact]
    public void Sim_registry_creates_valve_sim_endpoints_whose_output_runs_every_check_before_writing()
    {
        using var host = new TestHost();
        var registry = host.Get<SimEndpointRegistry>();
        // The ValveSim digital input is already in the endpoint directory, without starting the
        // host.
        Assert.IsType<SimDigitalInput>(host.Get<IEndpointDirectory>().Di("ivk:Sim:ValveSim"));
        // TryCreate accepts only the ValveSim name and only some kinds: an analog input succeeds,
        // an axis does not, and another name fails.
        Assert.True(registry.TryCreate(HardwareResourceKeyKind.AnalogInput, "ValveSim", out var analog) && analog is SimAnalogInput);
        Assert.False(registry.TryCreate(HardwareResourceKeyKind.Axis, "ValveSim", out _));
        Assert.False(registry.TryCreate(HardwareResourceKeyKind.DigitalOutput, "Other", out _));
        // The name is trimmed and matched regardless of case, and the endpoint reports the trimmed
        // form valvesim as its hardware path.
        Assert.True(registry.TryCreate(HardwareResourceKeyKind.DigitalOutput, " valvesim ", out var endpoint));
        var output = (SimDigitalOutput)endpoint!;
        var seen = new List<SafetyContext>();
        // Two handlers are attached so the test can see that every check runs, not just the first.
        for (var i = 0; i < 2; i++)
            output.SafetyCheck += context => { seen.Add(context); return new SafetyCheckResult(); };

        Assert.True(output.Set(true));

        Assert.True(output.Read());
        Assert.Equal(2, seen.Count);
        // Each check receives the value being written, the hardware path and the WriteDo operation
        // kind.
        Assert.All(seen, c => Assert.Equal((true, "valvesim", SafetyOperationKind.WriteDo), (c.Value, c.HardwarePath, c.OperationKind)));
    }

    [Theory]
    [InlineData("refuse")]
    [InlineData("null")]
    [InlineData("throw")]
    public void Sim_output_blocks_on_a_refusing_silent_or_throwing_check(string verdict)
    {
        using var host = new TestHost();
        host.Get<SimEndpointRegistry>().TryCreate(HardwareResourceKeyKind.DigitalOutput, "ValveSim", out var endpoint);
        var output = (SimDigitalOutput)endpoint!;
        // The first handler allows the write and the second decides the outcome, so the violated
        // rule id names index 2, counting from 1.
        output.SafetyCheck += _ => new SafetyCheckResult();
        output.SafetyCheck += _ => verdict switch
        {
            "refuse" => new SafetyCheckResult { Decision = SafetyDecision.Block, Message = "door open" },
            "null" => null!,
            _ => throw new InvalidOperationException("check broke"),
        };

        // A refusal, a null result and an exception are all treated as a block and surface as
        // SafetyViolationException.
        var error = Assert.Throws<SafetyViolationException>(() => output.Set(true));

        Assert.Equal("ValveSim.SafetyCheck[2]", error.Result.ViolatedRuleId);
        // The blocked write leaves the output off.
        Assert.False(output.Read());
    }

    [Fact]
    public void Sim_output_seals_its_checks_at_the_first_write()
    {
        using var host = new TestHost();
        host.Get<SimEndpointRegistry>().TryCreate(HardwareResourceKeyKind.DigitalOutput, "ValveSim", out var endpoint);
        var output = (SimDigitalOutput)endpoint!;
        // The first Set seals the handler list, so adding a check afterwards throws.
        output.Set(true);

        Assert.Throws<InvalidOperationException>(() => output.SafetyCheck += _ => new SafetyCheckResult());
    }

    [Fact]
    public async Task Equipment_system_finds_stations_parts_drivers_endpoints_reports_health_and_shuts_down()
    {
        using var host = await Started();
        var system = host.Get<IEquipmentSystem>();
        var driver = new Driver();
        // Registers the driver under key Rf1 with type RfGenerator.
        host.Get<DriverRegistry>().Add("Rf1", "RfGenerator", driver);

        // Station lookup ignores case: s2 finds the station whose key is S2.
        Assert.True(system.TryGetStation("s2", out var s2) && s2!.Key == "S2");
        Assert.Throws<KeyNotFoundException>(() => system.GetStation("S9"));
        // FindParts matches regardless of case, returning G1, G2 and G3 for g; a blank query
        // returns all seven parts.
        Assert.Equal(["G1", "G2", "G3"], system.FindParts("g").Select(p => p.Path));
        Assert.Equal(7, system.FindParts(" ").Count);
        Assert.False(system.TryGetPart("Cyl9", out _));
        // Driver lookup is by key regardless of case and is typed by the generic argument.
        Assert.True(system.TryGetDriver<Driver>("rf1", out var found) && found == driver);
        Assert.Equal([driver], system.GetDriversByType("RfGenerator"));
        Assert.Contains(system.Endpoints, e => e.Key == "ivk:Card1:DI4");
        // Health follows driver availability: setting IsAvailable to false makes the system
        // unhealthy.
        Assert.True(system.IsHealthy);
        driver.IsAvailable = false;
        Assert.False(system.IsHealthy);

        // The state flow is moved into running first; Shutdown then leaves the equipment state
        // machine in Aborted.
        await host.Get<IEqpStateFlowLifecycle>().EnterRunningAsync(CancellationToken.None);
        system.Shutdown();
        Assert.Equal(EquipmentState.Aborted, system.Equipment.StateMachine.CurrentState);
    }

    [Fact]
    public async Task Equipment_system_finds_no_station_before_initialization_or_for_a_blank_key()
    {
        using var host = new TestHost();
        var system = host.Get<IEquipmentSystem>();

        // Before InitializeAsync there are no stations, and the system reports itself unhealthy.
        Assert.False(system.TryGetStation("S1", out _));
        Assert.Empty(system.Stations);
        Assert.False(system.IsHealthy);
        await system.InitializeAsync();
        // After initialization a blank key still finds nothing, while S1 resolves.
        Assert.False(system.TryGetStation(" ", out _));
        Assert.True(system.TryGetStation("S1", out _));
    }
}
