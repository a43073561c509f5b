// Stand-in for a BRAVANIA platform service (flow project readiness) used by the example host and the tests.
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Plugin.SDK.Behavior;

namespace BRAVANIA.Host;

/// <summary>
/// Not ready until software start-up succeeded; a lock (failed start-up) keeps it not ready with the lock's
/// reason. Verification passes only while a project is loaded and nothing is locked.
/// </summary>
public sealed class FlowProjectActivationService(IFlowProjectHost host) : IFlowProjectActivationService
{
    private const string StartupPending = "软件启动尚未完成。";
    private readonly object _gate = new();
    private bool _startupSucceeded;
    private string? _lockReason;
    private string? _verifyFailure;

    public FlowProjectReadiness Readiness
    {
        get
        {
            lock (_gate)
            {
                var reason = _lockReason ?? _verifyFailure ?? (_startupSucceeded ? null : StartupPending);
                return new FlowProjectReadiness(reason is null, reason);
            }
        }
    }

    public Task<bool> VerifyActiveProjectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_lockReason is not null) return Task.FromResult(false);
            _verifyFailure = host.CurrentProject is null ? "未加载流程工程。" : null;
            return Task.FromResult(_verifyFailure is null);
        }
    }

    public void Lock(string reason)
    {
        lock (_gate) _lockReason = string.IsNullOrWhiteSpace(reason) ? "流程工程已锁定。" : reason;
    }

    public void MarkStartupSucceeded()
    {
        lock (_gate) _startupSucceeded = true;
    }
}
