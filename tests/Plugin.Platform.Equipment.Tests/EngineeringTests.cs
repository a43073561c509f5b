/*
 * Checks the offline engineering workbook export, the hardware endpoint catalog and the
 * configuration-center step status against a TestHost whose machine JSON a test may edit before
 * the host is built. Export writes to an out folder under the host folder, and the sheets are read
 * back with MiniExcel without a header row, so each row is a dictionary keyed by column letter
 * ("A", "B", ...) and row 0 is the sheet's first line. The endpoint tests call
 * HardwareEndpointCatalog.Build directly on the captured active machine definition.
 */
using System.Text.Json.Nodes;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK.CfgCenter;
using MiniExcelLibs;
using Plugin.Platform.Equipment.Engineering;
using Plugin.Platform.Equipment.Services;

namespace Plugin.Platform.Equipment.Tests;

public sealed class EngineeringTests
{
    private static string Export(TestHost host)
    {
        // The out subfolder matters to the failing-export test, which checks that no file appears
        // at this path.
        var path = Path.Combine(host.Folder, "out", "io.xlsx");
        host.Get<IOfflineEngineeringExportService>().Export(path);
        return path;
    }

    /// <summary>
    /// Query without a header row yields dynamic rows that are dictionaries, so the cast works and
    /// every line of the sheet, including titles, keeps its position.
    /// </summary>
    private static List<IDictionary<string, object?>> Sheet(string path, string sheet)
        => MiniExcel.Query(path, sheetName: sheet).Cast<IDictionary<string, object?>>().ToList();

    /// <summary>
    /// Single fails the test when the key cell is missing or appears on more than one row, so each
    /// lookup also proves the value is unique in that column.
    /// </summary>
    private static IDictionary<string, object?> Row(List<IDictionary<string, object?>> rows, string column, string value)
        => rows.Single(row => Equals(row[column]?.ToString(), value));

    /// <summary>
    /// Empty cells come back as null and read as "", so a blank cell can be asserted as an empty
    /// string.
    /// </summary>
    private static string Cell(IDictionary<string, object?> row, string column) => row[column]?.ToString() ?? "";

    private static JsonNode Card(JsonNode machine) => machine["motion"]!["cards"]![0]!;

    [Fact]
    public void Export_WritesIoEquipmentAndSafetySheets()
    {
        using var host = new TestHost();
        var path = Export(host);
        Assert.Equal(["IO资源", "设备结构", "安全规则"], MiniExcel.GetSheetNames(path));
        var io = Sheet(path, "IO资源");

        Assert.Equal(["模板版本", "BRAVANIA-IO-1.1"], [Cell(io[0], "A"), Cell(io[0], "B")]);
        Assert.Equal(["Simulate", "MainCard"], [Cell(io[1], "B"), Cell(io[2], "B")]);
        Assert.Equal(["Lift", "1", "1000", "1000"], [Cell(io[5], "A"), Cell(io[5], "B"), Cell(io[5], "C"), Cell(io[5], "D")]);
        Assert.Equal("Rotate", Cell(io[6], "A"));
        Assert.Equal("DI模块0｜导出｜起始通道 0｜容量 8", Cell(io[8], "A"));
        Assert.Equal(["CH0", "DI0", "Clamp origin", "NO", "高电平"], new[] { "A", "B", "C", "D", "E" }.Select(c => Cell(io[10], c)));
        Assert.Equal(["Spare input", "NC", "低电平"], new[] { "C", "D", "E" }.Select(c => Cell(Row(io, "B", "DI7"), c)));
        Assert.Equal("Pump run", Cell(Row(io, "B", "DO5"), "C"));
        Assert.Equal("Sim meter", Cell(Row(io, "B", "AD2"), "C"));
        Assert.Equal("Throttle setpoint", Cell(Row(io, "B", "DA0"), "C"));
        Assert.Equal(["RF generator", "127.0.0.1", "5025"], new[] { "B", "C", "D" }.Select(c => Cell(Row(io, "A", "TCP0"), c)));

        var equipment = Sheet(path, "设备结构");
        // Row 0 is the header, so Skip(1) leaves one row per part in tree order.
        Assert.Equal(["Cyl1", "V1", "V2", "P1", "G1", "G2", "G3"], equipment.Skip(1).Select(row => Cell(row, "D")));
        var cylinder = equipment[1];
        Assert.Equal(["Load station", "Clamp module", "Cylinder", "Clamp cylinder", "S1"], new[] { "B", "C", "E", "F", "I" }.Select(c => Cell(cylinder, c)));
        // Multi-value cells hold one entry per line, joined by Environment.NewLine; column H
        // entries carry the bound port in brackets, while the column G entries checked here carry
        // none.
        Assert.Equal(["DO: Purge valve (DO2)", "Axis: Lift"], Cell(cylinder, "G").Split(Environment.NewLine));
        Assert.Equal(
            ["DO: Clamp advance [Advance] (DO0)", "DO: Clamp retract [Retract] (DO1)", "DI: Clamp origin [OriginSensor] (DI0)", "DI: Clamp actuated [ActuatedSensor] (DI1)"],
            Cell(cylinder, "H").Split(Environment.NewLine));

        var rules = Sheet(path, "安全规则");
        // Two rules plus the header row.
        Assert.Equal(3, rules.Count);
        Assert.Equal(["启用", "R1", "Door open blocks vent", "Interlock", "Any", "ivk:Card1:DI6", "false", "Block", "Error"],
            new[] { "A", "B", "C", "D", "E", "F", "G", "H", "I" }.Select(c => Cell(rules[1], c)));
        Assert.Equal(["R2", "All", "true", "Fault", "Critical"], new[] { "B", "E", "G", "H", "I" }.Select(c => Cell(rules[2], c)));
    }

    [Fact]
    public void Export_PortBoundOutsideModuleResources_FailsAndWritesNoFile()
    {
        // parts[1] is V1 and ports[0] its Open port, as the asserted message shows; the new key is
        // not among the module's hardware resources.
        using var host = new TestHost(editMachine: m =>
            m["equipment"]!["stations"]![0]!["modules"]![0]!["parts"]![1]!["ports"]![0]!["resource"]!["key"] = "ivk:Card1:DO6");
        var path = Path.Combine(host.Folder, "out", "io.xlsx");

        var error = Assert.Throws<InvalidDataException>(() => host.Get<IOfflineEngineeringExportService>().Export(path));

        Assert.Contains("'V1.Open' 未命中当前模组的 HardwareResources", error.Message);
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// With zero axes the axis section still gets a placeholder Axis0 row and leaves the next row
    /// blank, and an empty analog-output section still gets a CH0 row with no channel name.
    /// </summary>
    [Fact]
    public void Export_NoAxesAndNoAnalogOutputs_WritesPlaceholderAxisAndCh0Row()
    {
        using var host = new TestHost(editMachine: m =>
        {
            var card = Card(m);
            card["axisCount"] = 0; card["axis"] = new JsonArray();
            card["daCount"] = 0; card["ao"] = new JsonArray();
        });
        var io = Sheet(Export(host), "IO资源");

        Assert.Equal(["Axis0", "1000"], [Cell(io[5], "A"), Cell(io[5], "D")]);
        Assert.Equal("", Cell(io[6], "A"));
        var title = io.FindIndex(row => Cell(row, "A") == "模拟量输出");
        // The CH0 row sits two rows under the section title found above.
        Assert.Equal(["CH0", ""], [Cell(io[title + 2], "A"), Cell(io[title + 2], "B")]);
    }

    [Fact]
    public void Export_MatchesResourceKeysIgnoringCase()
    {
        // Only the case of the resource key changes; V1's binding still resolves, as the [Open]
        // entry in column H shows.
        using var host = new TestHost(editMachine: m =>
            m["equipment"]!["stations"]![0]!["modules"]![0]!["hardwareResources"]![2]!["key"] = "IVK:CARD1:DO2");

        var equipment = Sheet(Export(host), "设备结构");

        Assert.Equal("DO: Purge valve [Open] (DO2)", Cell(Row(equipment, "D", "V1"), "H"));
    }

    [Theory]
    [InlineData("5025", "127.0.0.1", "5025")]
    [InlineData("0", "10.0.0.9", "7000")]
    public void Export_TcpAddress_MetadataWinsOnlyWithHostAndPort(string? metadataPort, string host, string port)
    {
        using var testHost = new TestHost(editMachine: m =>
        {
            var channel = m["communication"]!["channels"]![0]!;
            channel["connectionString"] = "10.0.0.9:7000";
            channel["metadata"]!["Port"] = metadataPort;
        });
        var io = Sheet(Export(testHost), "IO资源");

        Assert.Equal([host, port], new[] { "C", "D" }.Select(c => Cell(Row(io, "A", "TCP0"), c)));
    }

    [Fact]
    public void Endpoints_DigitalInputs_RunGlobalIndexesAcrossCardsAndSkipKeylessChannels()
    {
        // The added card has three inputs: DI0 named "Aux", a keyless one, and DI2 with no name.
        using var host = new TestHost(editMachine: m => m["motion"]!["cards"]!.AsArray().Add(JsonNode.Parse("""
            { "key": "Card2", "name": "AuxCard", "cardId": 2,
              "di": [ { "key": "ivk:Card2:DI0", "name": "Aux" }, { "key": "", "name": "Keyless" }, { "key": "ivk:Card2:DI2" } ] }
            """)));

        var endpoints = HardwareEndpointCatalog.Build(host.Get<IActiveMachineDefinition>().Capture(), "DI");

        // Card1's eight inputs take global indexes 0–7 and Card2's first input takes 8. The
        // keyless input is left out but still uses index 9, so DI2 gets 10.
        Assert.Equal(Enumerable.Range(0, 8).Select(i => ((int?)i, $"ivk:Card1:DI{i}")).Concat([(8, "ivk:Card2:DI0"), (10, "ivk:Card2:DI2")]),
            endpoints.Select(e => (e.GlobalIndex, e.ResourceKey)));
        // endpoints[9] is the tenth entry, Card2's DI2. Its display name falls back to the key
        // because the channel has no name.
        Assert.Equal(["AuxCard", "ivk:Card2:DI2"], [endpoints[9].CardDisplayName, endpoints[9].DisplayName]);
        Assert.Equal(2, endpoints[9].LocalIndex);
        // An unknown kind gives an empty list rather than an error.
        Assert.Empty(HardwareEndpointCatalog.Build(host.Get<IActiveMachineDefinition>().Capture(), "XYZ"));
    }

    [Fact]
    public void Endpoints_Tcp_SortedByKeyWithHostAndPort()
    {
        using var host = new TestHost(editMachine: m =>
        {
            m["communication"]!["channels"]!.AsArray().Add(JsonNode.Parse("""{ "key": "aux", "name": "Aux", "connectionString": "tcp://10.0.0.2:9000" }"""));
            // No port in the connection string, so the port comes from metadata (502).
            m["communication"]!["channels"]!.AsArray().Add(JsonNode.Parse("""{ "key": "bare", "connectionString": "10.0.0.3", "metadata": { "Port": "502" } }"""));
        });

        // Padded, lower-case " tcp " still selects the TCP channels.
        var endpoints = HardwareEndpointCatalog.Build(host.Get<IActiveMachineDefinition>().Capture(), " tcp ");

        // The order aux, bare, Rf1 shows the sort does not compare case-sensitively by ordinal,
        // which would put "Rf1" first.
        Assert.Equal([("aux", "10.0.0.2", (int?)9000), ("bare", "10.0.0.3", 502), ("Rf1", "127.0.0.1", 5025)],
            endpoints.Select(e => (e.ResourceKey, e.ConnectionAddress, e.ConnectionPort)));
    }

    [Theory]
    [InlineData(true, CfgStepState.Configured, 2)]
    [InlineData(false, CfgStepState.NotConfigured, 0)]
    public void CfgStatus_CountsStations(bool withStations, CfgStepState state, int count)
    {
        // The unedited machine has two stations, giving Configured with a count of 2; an empty
        // stations array gives NotConfigured with 0.
        using var host = new TestHost(editMachine: m => { if (!withStations) m["equipment"]!["stations"] = new JsonArray(); });
        var provider = Assert.Single(host.GetAll<ICfgStepStatusProvider>());

        var status = provider.GetStatus(Assert.Single(provider.StepIds));

        Assert.Equal(("Platform.Equipment", state, count), (status.StepId, status.State, status.Count));
    }
}
