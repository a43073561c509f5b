// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using System.Text.Json;

namespace BRAVANIA.Plugin.SDK;

public enum RuntimeCriticality { HardCritical }

public sealed record RuntimeParticipantDescriptor(string Id, string DisplayName, RuntimeCriticality Criticality, IReadOnlyList<string> DependsOn);

/// <summary>A service the platform initializes, starts and stops in dependency order.</summary>
public interface IBravaniaRuntimeParticipant
{
    RuntimeParticipantDescriptor Descriptor { get; }
    Task InitializeAsync(CancellationToken ct);
    Task StartAsync(CancellationToken ct);
    Task OnApplicationReadyAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}

public interface IEqpModuleTemplateProvider;

public sealed class EqpModuleTemplate
{
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}

public sealed class EqpModuleParamTemplate
{
    public string Key { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string ValueType { get; init; } = "String";
    public string? Unit { get; init; }
    public bool Required { get; init; }
    public JsonElement DefaultValue { get; init; }
}

public sealed class StateFlowRunResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }

    public static StateFlowRunResult Ok(string message) => new() { Success = true, Message = message };
    public static StateFlowRunResult Fail(string? error) => new() { Success = false, Error = error };
}
