// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Abstractions;

public abstract class FlowNodeBase
{
    protected FlowNodeBase(ILogService? logger) => Logger = logger;

    public string Name { get; set; } = string.Empty;
    protected ILogService? Logger { get; }

    public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

    protected FlowNodeResult Success(object? output = null) => new() { Success = true, Output = output };
    protected FlowNodeResult Failure(string message) => new() { Success = false, Error = message };
}

public interface IFlowContext;

/// <summary>Context the host hands to a node it runs outside a flow.</summary>
public sealed class FlowContext : IFlowContext;

public interface IFlowProjectHost
{
    FlowProject? CurrentProject { get; }
}

public interface IFlowProjectTemplateProvider;

public interface IFlowSystem
{
    Task<FlowResult> RunAsync(FlowRunRequest request, CancellationToken cancellationToken);
    Task StopAsync();
    Task PauseAsync();
    Task ResumeAsync();
}
