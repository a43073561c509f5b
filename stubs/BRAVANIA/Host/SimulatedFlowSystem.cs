// Stand-in for a BRAVANIA platform service (the flow engine) used by the example host and the tests.
using System.Diagnostics;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Host;

/// <summary>
/// Runs a flow of the loaded project by taking its DurationMs: paused time does not count, cancellation and
/// <see cref="StopAsync"/> end the run with <see cref="OperationCanceledException"/>, and a flow with
/// <see cref="FlowDef.Fails"/> ends with that failure.
/// </summary>
public sealed class SimulatedFlowSystem(IFlowProjectHost host, ILogService log) : IFlowSystem
{
    private readonly object _gate = new();
    private readonly List<string> _history = [];
    private readonly HashSet<CancellationTokenSource> _running = [];
    private TaskCompletionSource _resumed = Completed();
    private TaskCompletionSource _paused = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Names of the flows run so far, in start order.</summary>
    public IReadOnlyList<string> History { get { lock (_gate) return _history.ToArray(); } }

    public async Task<FlowResult> RunAsync(FlowRunRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var project = host.CurrentProject;
        if (project is null) return FlowResult.Fail("未加载流程工程。");
        if (project.Id != request.ProjectId || !string.Equals(project.Version.Trim(), request.ProjectVersion.Trim(), StringComparison.Ordinal))
            return FlowResult.Fail($"流程工程不一致：请求 {request.ProjectId:D} v{request.ProjectVersion}，已加载 {project.Id:D} v{project.Version}。");
        var flow = project.FindFlow(request.FlowId);
        if (flow is null) return FlowResult.Fail($"流程 {request.FlowId:D} 不存在。");

        using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate)
        {
            _running.Add(run);
            _history.Add(flow.Name);
        }
        try
        {
            log.Info($"Flow {flow.Name} 开始（{flow.DurationMs} ms）。");
            await ElapseAsync(TimeSpan.FromMilliseconds(Math.Max(0, flow.DurationMs)), run.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            log.Warn($"Flow {flow.Name} 已取消。");
            throw;
        }
        finally
        {
            lock (_gate) _running.Remove(run);
        }
        if (!string.IsNullOrWhiteSpace(flow.Fails))
        {
            log.Warn($"Flow {flow.Name} 失败：{flow.Fails}");
            return FlowResult.Fail(flow.Fails);
        }
        log.Info($"Flow {flow.Name} 完成。");
        return FlowResult.Ok($"流程 {flow.Name} 已完成。");
    }

    /// <summary>Cancels every running flow and ends a pause.</summary>
    public async Task StopAsync()
    {
        CancellationTokenSource[] running;
        lock (_gate) running = _running.ToArray();
        foreach (var run in running)
        {
            try { await run.CancelAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { } // the run ended meanwhile
        }
        await ResumeAsync().ConfigureAwait(false);
    }

    public Task PauseAsync()
    {
        lock (_gate)
        {
            if (_resumed.Task.IsCompleted)
            {
                _resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _paused.TrySetResult();
            }
        }
        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        lock (_gate)
        {
            if (!_resumed.Task.IsCompleted)
            {
                _paused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _resumed.TrySetResult();
            }
        }
        return Task.CompletedTask;
    }

    private async Task ElapseAsync(TimeSpan remaining, CancellationToken cancellationToken)
    {
        while (remaining > TimeSpan.Zero)
        {
            Task resumed, paused;
            lock (_gate) (resumed, paused) = (_resumed.Task, _paused.Task);
            if (!resumed.IsCompleted)
            {
                await resumed.WaitAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }
            using var slice = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var started = Stopwatch.GetTimestamp();
            var delay = Task.Delay(remaining, slice.Token);
            var first = await Task.WhenAny(delay, paused).ConfigureAwait(false);
            remaining -= Stopwatch.GetElapsedTime(started);
            if (first == delay)
            {
                await delay.ConfigureAwait(false); // throws when cancelled
                return;
            }
            await slice.CancelAsync().ConfigureAwait(false);
        }
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static TaskCompletionSource Completed()
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }
}
