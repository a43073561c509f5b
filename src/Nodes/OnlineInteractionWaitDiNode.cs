/*
 * Flow node that waits until a digital input reaches an expected logical value during online
 * interaction. ExecuteAsync looks up the input by its trimmed key in the endpoint directory and
 * picks a timeout. It then either delegates to the input's own level WaitAsync or, in pulse
 * material-request mode, polls for a transition through WaitPulseAsync. The options are read once
 * in the constructor from the active machine definition's OnlineInteraction section. Empty keys,
 * timeouts, cancellation and exceptions all end as a FlowNodeResult instead of propagating.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;
using Plugin.Platform.Equipment.Services;

namespace Plugin.Platform.Equipment.Nodes;

[FlowNode("OnlineWaitDI", FlowNodeGroup.Device, "联机 Wait DI",
    Icon = "DigitalInput",
    IconAsset = "NodeAction.png")]
[Transient]
public sealed class OnlineInteractionWaitDiNode : FlowNodeBase
{
    /// <summary>
    /// Optional here; when it is null, the node still constructs and fails only when
    /// RequireEndpoints runs inside ExecuteAsync.
    /// </summary>
    private readonly IEndpointDirectory? _endpoints;
    private readonly OnlineInteractionOptions _options;

    [Param(Label = "点位", Kind = ParamKind.PointReference, OptionsProvider = "Io", Group = "Target", Order = 0, Required = true,
        Description = "绑定 DI 稳定 Key，界面显示点位名称")]
    public string DiKey { get; set; } = string.Empty;

    [Param(Label = "期望触发", Group = "Condition", Order = 1,
        Description = "逻辑域期望值：已触发=有信号/有效（已含极性换算）")]
    public bool ExpectedValue { get; set; } = true;

    [Param(Label = "Override Timeout (ms)", Group = "Timing", Order = 2, Description = "0 = 使用联机交互参数页配置")]
    [ParamRange(0, 3600000, Step = 100, Unit = "ms")]
    public int TimeoutMs { get; set; }

    /// <summary>
    /// 创建联机输入等待节点。
    /// </summary>
    public OnlineInteractionWaitDiNode(IActiveMachineDefinition active, ILogService? logger = null, IEndpointDirectory? endpoints = null) : base(logger)
    {
        Name = "联机 Wait DI";
        _endpoints = endpoints;
        _options = active.Capture().GetSection<OnlineInteractionOptions>("OnlineInteraction");
        // Validated once at construction; ExecuteAsync uses these options without checking them
        // again.
        _options.Validate();
    }

    /// <inheritdoc />
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(DiKey))
                return Failure("联机等待未开始：未选择输入点，命令未下发。");

            // The key is trimmed before lookup, so " X1 " and "X1" resolve to the same input.
            var input = RequireEndpoints().Di(DiKey.Trim());
            // A positive TimeoutMs wins. At 0, pulse mode falls back to PulseWaitTimeoutMs and
            // level mode to a fixed 5000 ms.
            var timeoutMs = TimeoutMs > 0 ? TimeoutMs : ResolveTimeout(_options);

            // Compared case-insensitively with MaterialRequestModes.Pulse; any other mode value,
            // including empty, takes the level path.
            var isPulse = string.Equals(_options.MaterialRequestMode, MaterialRequestModes.Pulse, StringComparison.OrdinalIgnoreCase);

            Logger?.Debug(
                $"联机 WaitDI {input.Name} [{input.Key}] mode={_options.MaterialRequestMode} timeout={timeoutMs}ms");

            if (isPulse)
            {
                return await WaitPulseAsync(input, ExpectedValue, timeoutMs, ct).ConfigureAwait(false)
                    ? Success(true)
                    : Failure($"联机脉冲输入 {input.Name} [{input.Key}] 等待超时");
            }

            // Level mode leaves polling and timing to the input's WaitAsync, and a false result is
            // reported as a timeout.
            return await input.WaitAsync(ExpectedValue, timeoutMs, ct).ConfigureAwait(false)
                ? Success(true)
                : Failure($"联机电平输入 {input.Name} [{input.Key}] 等待超时");
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the token, Task.Run or Task.Delay becomes a failure result rather
            // than being rethrown.
            return Failure("联机等待已取消。");
        }
        catch (Exception ex)
        {
            // Any other exception, including the missing-directory one from RequireEndpoints, is
            // logged, and its message becomes the failure text.
            Logger?.Error("联机 Wait DI failed: " + ex.Message);
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// 计算等待超时。
    /// </summary>
    private static int ResolveTimeout(OnlineInteractionOptions options) =>
        string.Equals(options.MaterialRequestMode, MaterialRequestModes.Pulse, StringComparison.OrdinalIgnoreCase)
            ? options.PulseWaitTimeoutMs
            : 5000;

    /// <summary>
    /// 等待输入首先离开静态后进入目标有效电平；已经处于目标电平的持续状态不能覆盖下降边。
    /// </summary>
    private static async Task<bool> WaitPulseAsync(IDigitalInput input, bool expected, int timeoutMs, CancellationToken ct)
    {
        // A timeout of 0 or less means there is no deadline; otherwise 2000 ms gives a deadline 2
        // s from now in UTC.
        var deadline = timeoutMs <= 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeoutMs);
        var seenOpposite = false;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // The read runs on the thread pool; the token can cancel it only before it starts.
            var active = await Task.Run(input.Read, ct).ConfigureAwait(false);
            // Read returns the logical active state, so a reading opposite to the expected value
            // must be seen first; an input already at the expected value at the start does not
            // count as a pulse.
            if (active != expected)
            {
                // Once an opposite reading has been seen, the flag stays set for the rest of the
                // wait.
                seenOpposite = true;
            }
            else if (seenOpposite)
            {
                return true;
            }

            // Samples every 20 ms. With expected=true, readings false, false, true return true on
            // the third read, while readings that are true from the start keep waiting.
            await Task.Delay(20, ct).ConfigureAwait(false);
        }

        // Reached when the deadline passes before an opposite reading followed by an expected
        // reading has been seen.
        return false;
    }

    /// <summary>
    /// 获取输入点目录。
    /// </summary>
    private IEndpointDirectory RequireEndpoints() =>
        _endpoints ?? throw new InvalidOperationException("联机等待未开始：输入点目录未就绪，命令未下发。");
}
