// Stand-in for a BRAVANIA platform service (the flow engine's project host) used by the example host and the tests.
using System.Text.Json;
using System.Text.Json.Serialization;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Host;

/// <summary>Loads the flow project from a JSON file once; no project when the file does not exist.</summary>
public sealed class JsonFlowProjectHost : IFlowProjectHost
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public JsonFlowProjectHost(string flowsPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(flowsPath);
        if (!File.Exists(flowsPath)) return;
        try
        {
            using var stream = File.OpenRead(flowsPath);
            CurrentProject = JsonSerializer.Deserialize<FlowProject>(stream, Options);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"流程工程文件 {flowsPath} 无法读取：{ex.Message}", ex);
        }
    }

    public FlowProject? CurrentProject { get; }
}
