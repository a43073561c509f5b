// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Equipment.States;

namespace BRAVANIA.Plugin.SDK.Behavior;

public enum ConfigurationSnapshotDomain { MachineCatalog, FlowBinding, EquipmentTopology, SystemProfile, PlatformCapability, InterlockPolicy }

public sealed record ConfigurationSnapshotRef(ConfigurationSnapshotDomain Domain, string SnapshotId, string ContentHash, string Version);

public sealed record ConfigurationSnapshotCandidate(ConfigurationSnapshotRef Snapshot, IReadOnlyList<string> Errors)
{
    public bool IsValid => Errors.Count == 0;
}

public interface IConfigurationSnapshotProvider
{
    ConfigurationSnapshotDomain Domain { get; }
    ConfigurationSnapshotCandidate Capture();
}

public sealed record MachineActivationRecord(Guid ActivationId, IReadOnlyDictionary<ConfigurationSnapshotDomain, ConfigurationSnapshotRef> Snapshots, DateTime ActivatedAtUtc);

public sealed record MachineActivationResult(bool Success, MachineActivationRecord? Record, IReadOnlyList<string> Errors);

public interface IMachineActivationService
{
    MachineActivationRecord? ActiveActivation { get; }
    string? BlockReason { get; }
    MachineActivationResult Activate(ConfigurationSnapshotRef machine, ConfigurationSnapshotRef flowBinding);
}

public sealed record FlowProjectReadiness(bool IsReady, string? Reason);

public interface IFlowProjectActivationService
{
    FlowProjectReadiness Readiness { get; }
    Task<bool> VerifyActiveProjectAsync(CancellationToken cancellationToken);
    void Lock(string reason);
    void MarkStartupSucceeded();
}

public enum StateFlowChannel { EspFlow, CodeHandler }

public sealed class StateFlowBindingDef
{
    public Guid ProjectId { get; init; }
    public string ProjectVersion { get; init; } = string.Empty;
    public Guid FlowId { get; init; }
    public StateFlowChannel Channel { get; init; }
    public string? CodeHandlerKey { get; init; }
    public bool Required { get; init; }
    public string? Source { get; init; }
}

public sealed class StateFlowProjectDescriptor
{
    public Guid ProjectId { get; init; }
    public string ProjectVersion { get; init; } = string.Empty;
    /// <summary>Flow id to flow name.</summary>
    public IReadOnlyDictionary<Guid, string> Flows { get; init; } = new Dictionary<Guid, string>();
    public IReadOnlySet<Guid> RawEndpointFlowIds { get; init; } = new HashSet<Guid>();
}

public sealed class StateFlowBindingValidationResult
{
    public IReadOnlyList<string> Errors { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public bool IsValid => Errors.Count == 0;
}

public sealed class MachineBehaviorSnapshot
{
    public string SnapshotId { get; init; } = string.Empty;
    public string MachineId { get; init; } = string.Empty;
    public string MachineFamilyId { get; init; } = string.Empty;
    public string MachineFamilyVersion { get; init; } = string.Empty;
    public Guid ProjectId { get; init; }
    public string ProjectVersion { get; init; } = string.Empty;
    public IReadOnlyDictionary<EquipmentState, StateFlowBindingDef> FlowSlots { get; init; } = new Dictionary<EquipmentState, StateFlowBindingDef>();
}

public interface IStateFlowBindingService
{
    MachineBehaviorSnapshot? ActiveSnapshot { get; }
    event EventHandler? SnapshotChanged;
    IReadOnlyDictionary<EquipmentState, StateFlowBindingDef> GetDraftBindings();
    StateFlowBindingValidationResult Validate(StateFlowProjectDescriptor project);
    MachineBehaviorSnapshot Apply(StateFlowProjectDescriptor project);
    void SetOverride(EquipmentState state, StateFlowBindingDef binding);
    void RevertOverride(EquipmentState state);
}

/// <summary>What one production start is for; pushed as the ambient context while a code handler runs.</summary>
public sealed class ProductionStartContext
{
    private static readonly AsyncLocal<ProductionStartContext?> Ambient = new();

    public ProductionInfo Production { get; init; } = new();
    public Guid ActivationId { get; init; }
    public ProcessStartInfo ProcessStart { get; init; } = new();
    public string FlowBindingSnapshotId { get; init; } = string.Empty;
    public Guid FlowId { get; init; }

    public static ProductionStartContext? Current => Ambient.Value;

    /// <summary>Makes <paramref name="context"/> current until the returned scope is disposed, which restores the previous one.</summary>
    public static IDisposable Push(ProductionStartContext? context)
    {
        var scope = new Scope(Ambient.Value);
        Ambient.Value = context;
        return scope;
    }

    public sealed class ProductionInfo
    {
        public string? JobId { get; init; }
        public string? CorrelationId { get; init; }
    }

    public sealed class ProcessStartInfo
    {
        public ProcessStartBinding Binding { get; init; } = new();
    }

    public sealed class ProcessStartBinding
    {
        public Guid ActivationId { get; init; }
    }

    private sealed class Scope(ProductionStartContext? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Ambient.Value = previous;
        }
    }
}

public sealed class SoftwareStartupStartContext;

public sealed class SoftwareShutdownStartContext
{
    public string? Reason { get; init; }
}

public sealed class AlarmHandlingStartContext
{
    public Guid ProjectId { get; init; }
    public string ProjectVersion { get; init; } = string.Empty;
    public Guid FlowId { get; init; }
    public Guid FlowRunId { get; init; }
    public string AlarmId { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, object?> Inputs { get; init; } = new Dictionary<string, object?>();
}

public interface IStateCodeHandler
{
    string Key { get; }
    Task<StateFlowRunResult> RunAsync(EquipmentState state, ProductionStartContext? production, CancellationToken cancellationToken);
}

public interface ISoftwareLifecycleCodeHandler
{
    /// <summary>Blank: the fallback handler for any machine type.</summary>
    string? MachineTypeId { get; }
    Task<StateFlowRunResult> RunStartupAsync(SoftwareStartupStartContext context, CancellationToken cancellationToken);
    Task<StateFlowRunResult> RunShutdownAsync(SoftwareShutdownStartContext context, CancellationToken cancellationToken);
}

public enum StateFlowRunStatus { Draft, Queued, Running, Succeeded, Faulted, Aborted }

/// <summary>One run of a state's entry action (EndedAtUtc and Reason are set when it ends).</summary>
public sealed record StateFlowRunRecord(
    Guid RunId,
    EquipmentState State,
    Guid FlowId,
    StateFlowRunStatus Status,
    DateTime StartedAtUtc,
    DateTime? EndedAtUtc = null,
    string? Reason = null);
