/*
 * Checks the plug-in's view models against the example machine: the atomic-capability debug panel,
 * the resource browser tree, tree-node key editing, part and module parameter editors, port
 * address text, and IO debug rows. Host-based tests take the equipment, hardware runtime and
 * machine definition from TestHost. The others build view models directly from small option
 * objects or a reader that always fails.
 */
using System.Text.Json;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Host;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Plugin.SDK;
using Plugin.Platform.Equipment.Components;
using Plugin.Platform.Equipment.Engineering;
using Plugin.Platform.Equipment.Services;
using Plugin.Platform.Equipment.ViewModels;
using Plugin.Platform.Equipment.Views.ResourceBrowser;

namespace Plugin.Platform.Equipment.Tests;

public sealed class ViewModelTests
{
    [Fact]
    public async Task DebugPanel_GroupsStationRowsAndRefreshReadsSimulatedIo()
    {
        using var host = new TestHost();
        await host.StartAsync();
        // The panel is built after StartAsync so that the equipment system and the hardware
        // runtime are populated.
        var panel = new AtomicCapabilityDebugViewModel(host.Get<IEquipmentSystem>(), host.Get<IHardwareRuntime>(),
            host.Get<IActiveMachineDefinition>(), host.Get<ILogService>());

        Assert.Equal(["S1", "S2"], panel.Groups.Select(g => g.Key));
        var (s1, s2) = (panel.Groups[0], panel.Groups[1]);
        // IO keys have three colon-separated parts, and the last names the channel. Rows come
        // grouped by kind: S1 lists DI before DO, and S2 lists DI, DO, AI, then AO.
        Assert.Equal(["DI0", "DI1", "DI2", "DI3", "DI4", "DO0", "DO1", "DO2", "DO3", "DO4"], s1.Ios.Select(io => io.Key.Split(':')[2]));
        Assert.Equal(["ivk:Card1:Axis0", "ivk:Card1:Axis1"], s1.Axes.Select(a => a.Key));
        Assert.Equal([typeof(CylinderDebugItem), typeof(ValveDebugItem), typeof(ValveDebugItem)], s1.Actions.Select(a => a.GetType()));
        Assert.Equal(["DI5", "DI6", "DO5", "AI0", "AI1", "AI2", "AO0"], s2.Ios.Select(io => io.Key.Split(':')[2]));
        Assert.Empty(s2.Axes);
        Assert.Equal("P1", Assert.IsType<PumpDebugItem>(Assert.Single(s2.Actions)).Key);

        var runtime = host.Get<SimulatedMotionRuntime>();
        // The presets only set simulated values; Refresh is what reads them into the rows.
        runtime.PresetInput("ivk:Card1:DI1", true);
        runtime.PresetAnalog("ivk:Card1:AI0", 1.5);
        panel.Refresh();

        Assert.Equal(["无效", "有效"], s1.DigitalInputs.Take(2).Select(io => io.ValueText));
        Assert.Equal("高", s1.DigitalInputs[1].LevelText);
        Assert.Equal("1.500", s2.AnalogInputs[0].ValueText);
        // Axis 0 shows its position with three decimals and mm, and its state flags joined by a
        // middle dot.
        Assert.Equal(("0.000 mm", "使能 · 已回零 · 空闲"), (s1.Axes[0].PositionText, s1.Axes[0].StateText));
    }

    [Fact]
    public async Task ResourceBrowser_BuildsEquipmentTreeAndDoubleClickSelectsAndExpands()
    {
        using var host = new TestHost();
        // A browser built before StartAsync has an empty tree, so the browser under test is
        // created after start.
        Assert.Empty(new ResourceBrowserViewModel(host.Get<IEquipmentSystem>()).EquipmentTree);
        await host.StartAsync();

        var browser = new ResourceBrowserViewModel(host.Get<IEquipmentSystem>());

        var root = Assert.Single(browser.EquipmentTree);
        Assert.Equal(["S1", "S2"], root.Children.Select(s => s.Path));
        Assert.Equal(["S1.Clamp", "S1.Vent"], root.Children[0].Children.Select(m => m.Path));
        var clamp = root.Children[0].Children[0];
        Assert.Equal([("Cyl1", "Clamp cylinder"), ("V1", "Purge valve")], clamp.Children.Select(p => (p.Path, p.Name)));
        var cylinder = clamp.Children[0];
        Assert.All(cylinder.Children, port => Assert.Equal(ResourceBrowserNodeKind.Port, port.Kind));
        Assert.Contains("Cyl1.Advance", cylinder.Children.Select(p => p.Path));

        // A double click makes the node the selection and marks it selected and expanded.
        browser.OnNodeDoubleClick(cylinder);

        Assert.Same(cylinder, browser.SelectedNode);
        Assert.True(cylinder.IsSelected && cylinder.IsExpanded);
    }

    [Fact]
    public void TreeNode_StationKeyEdit_WritesOptionsAndRefreshesChildPaths()
    {
        using var host = new TestHost();
        var equipment = host.Get<IActiveMachineDefinition>().Capture().Equipment!;
        var dirty = 0;
        EqpTreeNodeViewModel Node(EqpTreeNodeKind kind, EqpTreeNodeViewModel? parent, object source)
        {
            // Each node is synced from its source and added to its parent's Children. dirty counts
            // the change callbacks.
            var node = new EqpTreeNodeViewModel(kind, parent, source, () => dirty++, null, null);
            node.SyncFromSource();
            parent?.Children.Add(node);
            return node;
        }
        var station = Node(EqpTreeNodeKind.Station, Node(EqpTreeNodeKind.Equipment, null, equipment), equipment.Stations[0]);
        var part = Node(EqpTreeNodeKind.Part, Node(EqpTreeNodeKind.Module, station, equipment.Stations[0].Modules[0]), equipment.Stations[0].Modules[0].Parts[0]);
        var raised = new List<string?>();
        part.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Setting the station key writes it into the captured definition, recomputes NodePath
        // below it, raises PropertyChanged on the part and calls the dirty callback once.
        station.Key = "Load";

        Assert.Equal("Load", equipment.Stations[0].Key);
        // The path runs from equipment through station, module and part, so the new station key
        // Load replaces the old one in the middle.
        Assert.Equal("/Equipment/VacCoater-01/Load/Clamp/Cyl1", part.NodePath);
        Assert.Contains(nameof(part.NodePath), raised);
        Assert.Equal(1, dirty);
    }

    [Fact]
    public void PartParameter_OutOfRangeValue_ShowsRangeError()
    {
        var part = new PartDecl { Id = "Cyl1", Type = "Cylinder" };
        var definition = PartParameterMetadata.GetDefinitions(typeof(StandardCylinder)).Single(d => d.Key == "FeedbackTimeoutMs");
        var parameter = new PartParameterValueViewModel(part, definition, () => { });
        // With no FeedbackTimeoutMs in Params, the text shows the parameter's default and there is
        // no validation message.
        Assert.Equal(("3000", ""), (parameter.ValueText, parameter.ValidationText));

        parameter.ValueText = "0";

        Assert.Equal("范围 1–600000", parameter.ValidationText);
        // An out-of-range value is still written to Params; only ValidationText reports the
        // allowed range.
        Assert.Equal("0", part.Params["FeedbackTimeoutMs"]);
    }

    /// <summary>
    /// Text is trimmed and converted to the declared type. For example, " 42 " becomes 42 and
    /// "True" becomes true. Text that does not parse, such as 3.5 for Int32, is stored as a JSON
    /// string.
    /// </summary>
    [Theory]
    [InlineData("Int32", " 42 ", "42")]
    [InlineData("Double", "1.5", "1.5")]
    [InlineData("Bool", "True", "true")]
    [InlineData("Int32", "3.5", "\"3.5\"")]
    public void ModuleParameter_ConvertsTextToDeclaredType(string valueType, string text, string json)
    {
        var module = new ModuleOptions();
        var template = new EqpModuleParamTemplate { Key = "P", ValueType = valueType, DefaultValue = JsonSerializer.SerializeToElement(0) };
        var parameter = new ModuleParameterTemplateValueViewModel(module, template, () => { });
        Assert.Equal("0", parameter.ValueText);

        parameter.ValueText = text;

        Assert.Equal(json, module.Parameters["P"].GetRawText());
    }

    [Theory]
    [InlineData("TCP", "Rf1", "127.0.0.1:5025")]
    [InlineData("DI", "ivk:Card1:DI3", "MainCard [Card1] · DI 3 · 全局通道 3")]
    public void PortBinding_AddressText(string category, string key, string address)
    {
        using var host = new TestHost();
        var endpoint = HardwareEndpointCatalog.Build(host.Get<IActiveMachineDefinition>().Capture(), category).Single(e => e.ResourceKey == key);

        // BuildAddressText formats a TCP endpoint as host:port and a DI as card name, card id,
        // local index and global channel.
        Assert.Equal(address, PartPortBindingViewModel.BuildAddressText(endpoint));
    }

    [Theory]
    [InlineData(null, "未加载")]
    [InlineData("card offline", "不可用：card offline")]
    public void IoRow_WithoutHandle_IsUnavailable(string? error, string text)
    {
        // With no handle, the row is unavailable. Both texts show the load error after a fixed
        // prefix, or a fixed not-loaded text when there is no error.
        var row = new IoDebugItem("DI", "ivk:Card9:DI0", null, error);

        row.NotifyFeedback();

        Assert.Equal((false, text, text), (row.IsAvailable, row.ValueText, row.LevelText));
    }

    [Fact]
    public void IoRow_FailingRead_ShowsReadError()
    {
        var row = new IoDebugItem("DI", "ivk:Card1:DI0", new FailingInput());

        // Read throws, and the row catches it, marking itself unavailable and showing the
        // exception message after a read-failure prefix.
        row.NotifyFeedback();

        Assert.Equal((false, "读取失败：bus error"), (row.IsAvailable, row.ValueText));
    }

    [Fact]
    public void StationGroup_AddIo_NumbersEachKindFromZero()
    {
        var group = new StationDebugGroup("S1", "Load station", "Idle");
        var rows = new[] { "DI", "DO", "DI", "AI", "di" }.Select(kind => new IoDebugItem(kind, kind, null)).ToArray();

        foreach (var row in rows) group.AddIo(row);

        // Indexes count per kind without regard to case: DI, DO, DI, AI, di give 0, 0, 1, 0, 2.
        // Ios groups rows by kind, so the three digital inputs come first.
        Assert.Equal([0, 0, 1, 0, 2], rows.Select(r => r.Index));
        Assert.Equal([rows[0], rows[2], rows[4]], group.DigitalInputs);
        Assert.Equal([rows[0], rows[2], rows[4], rows[1], rows[3]], group.Ios);
    }

    /// <summary>
    /// Digital input whose Read always throws "bus error"; WaitAsync just returns false.
    /// </summary>
    private sealed class FailingInput : IDigitalInput
    {
        public string Key => "ivk:Card1:DI0";
        public string Name => "DI0";
        public int CardId => 1;
        public int LocalIndex => 0;
        public bool Read() => throw new InvalidOperationException("bus error");
        public Task<bool> WaitAsync(bool value, int timeoutMs, CancellationToken cancellationToken = default) => Task.FromResult(false);
    }
}
