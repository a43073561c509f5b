// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using System.Text.Json.Serialization;
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Plugin.SDK.Behavior;

namespace BRAVANIA.Flow.Models;

public enum FlowCategory { Device, Startup, Shutdown, AlarmHandler }

public enum SystemFlowSlot { Startup, Shutdown }

public sealed class SystemFlowBinding
{
    public EquipmentActionState State { get; init; }
    public Guid FlowId { get; init; }
}

public sealed class FlowDef
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public FlowCategory Category { get; init; }
    /// <summary>Node types of the flow's steps, in order.</summary>
    public IReadOnlyList<string> Steps { get; init; } = [];
    public int DurationMs { get; init; }
    /// <summary>Simulation only: when set, a run of this flow ends with this failure message.</summary>
    public string? Fails { get; init; }
}

public sealed class FlowProject
{
    public Guid Id { get; init; }
    public string Version { get; init; } = string.Empty;
    public string MachineTypeId { get; init; } = string.Empty;
    public IReadOnlyDictionary<SystemFlowSlot, SystemFlowBinding?> SystemFlowBindings { get; init; } = new Dictionary<SystemFlowSlot, SystemFlowBinding?>();
    public IReadOnlyList<FlowDef> DeviceFlows { get; init; } = [];
    /// <summary>Every flow of the project (this stand-in's projects hold device flows only).</summary>
    [JsonIgnore] public IEnumerable<FlowDef> AllFlows => DeviceFlows;

    public FlowDef? FindFlow(Guid id) => AllFlows.FirstOrDefault(flow => flow.Id == id);
}

/// <summary>Flows that drive a digital output or wait on a digital input directly, bypassing the parts.</summary>
public static class FlowRawEndpointPolicy
{
    private static readonly string[] RawEndpointNodeTypes = ["WriteDO", "WaitDI"];

    public static IReadOnlySet<Guid> FindUnsafeFlowIds(FlowProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return project.AllFlows
            .Where(flow => flow.Steps.Any(step => RawEndpointNodeTypes.Contains(step?.Trim(), StringComparer.OrdinalIgnoreCase)))
            .Select(flow => flow.Id)
            .ToHashSet();
    }
}

public sealed class FlowNodeResult
{
    public bool Success { get; init; }
    public object? Output { get; init; }
    public string? Error { get; init; }
}

public sealed class FlowResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }

    public static FlowResult Ok(string? message = null) => new() { Success = true, Message = message };
    public static FlowResult Fail(string error) => new() { Success = false, Error = error };
}

public sealed class FlowRunRequest
{
    public Guid ProjectId { get; init; }
    public string ProjectVersion { get; init; } = string.Empty;
    public Guid FlowId { get; init; }
    public Guid RunId { get; init; }
    public IReadOnlyDictionary<string, object?>? Inputs { get; init; }
    public ProductionStartContext? Production { get; init; }
}
