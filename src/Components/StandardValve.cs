/*
 * Operates a process valve through a required open coil, an optional close coil and optional open
 * and closed feedback inputs. OnInitialize resolves the handles. OpenAsync and CloseAsync both run
 * MoveAsync, which writes the coils, records the commanded position and, when the matching sensor
 * is fitted, waits for it for up to 3000 ms. ComputeState combines whatever feedback is fitted
 * with the last command, so the same valve can report differently depending on how many sensors
 * are wired.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Motion.Abstractions;

namespace Plugin.Platform.Equipment.Components;

/// <summary>
/// 通用阀门部件。
/// 先下发线圈输出，再等待开/关到位反馈；超时上报失败结果，由上层判断后续处理。
/// </summary>
public sealed class StandardValve : PartBase, IProcessValveIo
{
    /// <summary>
    /// 到位反馈等待超时（毫秒）；超时上报 <see cref="EqpCommandStatus.Failed"/>。
    /// </summary>
    private const int FeedbackTimeoutMs = 3000;

    /// <summary>
    /// 控制命令期望状态；null 表示未指挥过。
    /// 用于在 <see cref="OpenSensor"/> 与 <see cref="CloseSensor"/> 均未接入时维持期望态判定。
    /// </summary>
    private bool? _commandedOpen;

    /// <summary>
    /// 最近一次动作的到位超时标志；下次动作时复位。
    /// </summary>
    private bool _feedbackFault;

    /// <summary>
    /// 初始化时使用 BRAVANIA.Motion.Abstractions.IHardwareRuntime 绑定硬件端口句柄。
    /// 这样可以保证运行时实例与配置中的硬件解耦。
    /// </summary>
    protected override void OnInitialize()
    {
        // Only Open is required; Close and both sensors use GetOptionalPortKey and stay null when
        // no key is configured. Locals are assigned to the properties only after every lookup
        // succeeds.
        var open = Hardware.GetDigitalOutput(GetPortKey(nameof(Open)));
        IDigitalOutput? close = null;
        var closeKey = GetOptionalPortKey(nameof(Close));
        if (closeKey is not null)
        {
            close = Hardware.GetDigitalOutput(closeKey);
        }

        IDigitalInput? openSensor = null;
        var openSensorKey = GetOptionalPortKey(nameof(OpenSensor));
        if (openSensorKey is not null)
        {
            openSensor = Hardware.GetDigitalInput(openSensorKey);
        }

        IDigitalInput? closeSensor = null;
        var closeSensorKey = GetOptionalPortKey(nameof(CloseSensor));
        if (closeSensorKey is not null)
        {
            closeSensor = Hardware.GetDigitalInput(closeSensorKey);
        }

        Open = open;
        Close = close;
        OpenSensor = openSensor;
        CloseSensor = closeSensor;
    }

    /// <summary>
    /// 获取阀门开态输出。由 BRAVANIA.Motion.Abstractions.IDigitalOutput 提供。
    /// </summary>
    public IDigitalOutput Open { get; private set; } = null!;

    /// <summary>
    /// 获取可选阀门关态输出。由 BRAVANIA.Motion.Abstractions.IDigitalOutput 提供。
    /// 单线圈阀不接此槽位，保留为 <see langword="null"/>。
    /// </summary>
    [OptionalSlot]
    public IDigitalOutput? Close { get; private set; }

    /// <summary>
    /// 获取可选开态反馈传感器。由 BRAVANIA.Motion.Abstractions.IDigitalInput 提供。
    /// </summary>
    [OptionalSlot]
    public IDigitalInput? OpenSensor { get; private set; }

    /// <summary>
    /// 获取可选关态反馈传感器。由 BRAVANIA.Motion.Abstractions.IDigitalInput 提供。
    /// </summary>
    [OptionalSlot]
    public IDigitalInput? CloseSensor { get; private set; }

    /// <summary>
    /// 获取当前阀门状态。两路反馈均接入时按反馈判定；仅一路接入时按该路判定；否则按最近命令判定，未命令过为未知。
    /// </summary>
    public ProcessValveState State => ComputeState();

    /// <summary>
    /// 获取是否开到位。
    /// </summary>
    public bool IsOpen => State == ProcessValveState.Open;

    /// <summary>
    /// 获取是否关到位。
    /// </summary>
    public bool IsClosed => State == ProcessValveState.Closed;

    /// <summary>
    /// 是否存在反馈超时。
    /// </summary>
    public bool FeedbackFault => _feedbackFault;

    /// <summary>
    /// 打开阀门并等待开到位反馈。
    /// </summary>
    public ValueTask<EqpCommandResult> OpenAsync(CancellationToken cancellationToken) =>
        MoveAsync(open: true, cancellationToken);

    /// <summary>
    /// 关闭阀门并等待关到位反馈。
    /// </summary>
    public ValueTask<EqpCommandResult> CloseAsync(CancellationToken cancellationToken) =>
        MoveAsync(open: false, cancellationToken);

    private ValueTask<EqpCommandResult> MoveAsync(bool open, CancellationToken cancellationToken) =>
        RunCommandAsync("ValveOutputFailed", cancellationToken, async ct =>
        {
            // Opening drives Open before releasing Close, and closing drives Close before
            // releasing Open. A rejected write throws from WriteOutput before _commandedOpen is
            // updated.
            if (open)
            {
                WriteOutput(Open, true);
                if (Close is not null)
                {
                    WriteOutput(Close, false);
                }
            }
            else
            {
                if (Close is not null)
                {
                    WriteOutput(Close, true);
                }

                WriteOutput(Open, false);
            }

            // Recorded before any wait, so with no sensors fitted the state follows the command as
            // soon as the coils are written.
            _commandedOpen = open;
            _feedbackFault = false;
            // Opening waits on OpenSensor and closing on CloseSensor. A valve with only an open
            // sensor therefore waits on opens but returns OutputApplied at once on closes.
            var sensor = open ? OpenSensor : CloseSensor;

            // 未接到位反馈时只确认线圈命令完成，不把命令写出伪装成设备移动到位。
            if (sensor is null)
            {
                return EqpCommandResult.Succeeded(Path, "OutputApplied", "阀输出已下发，未安装对应到位反馈。");
            }

            // Only the target sensor is checked, and no test for both sensors on follows. A
            // cancellation that arrives as the wait returns is still raised rather than reported.
            var reached = await sensor.WaitAsync(value: true, timeoutMs: FeedbackTimeoutMs, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            _feedbackFault = !reached;
            return reached
                ? EqpCommandResult.Succeeded(Path)
                : new EqpCommandResult(
                    EqpCommandStatus.Failed,
                    "FeedbackTimeout",
                    $"阀门 {DisplayName} {(open ? "开" : "关")}到位等待超时（{FeedbackTimeoutMs}ms）",
                    Path);
        });

    /// <summary>
    /// 写入线圈输出；硬件拒绝写入时抛出异常。
    /// </summary>
    private static void WriteOutput(IDigitalOutput output, bool value)
    {
        if (!output.Set(value))
        {
            throw new InvalidOperationException($"阀门线圈 {output.Name} 写入被硬件拒绝。");
        }
    }

    /// <summary>
    /// Returns Unknown before initialization; after that, the decision depends on whether both
    /// sensors, one sensor or none are fitted.
    /// </summary>
    private ProcessValveState ComputeState()
    {
        if (!IsInitialized)
        {
            return ProcessValveState.Unknown;
        }

        var open = OpenSensor?.Read();
        var close = CloseSensor?.Read();
        if (open is not null && close is not null)
        {
            if (open.Value && !close.Value)
            {
                return ProcessValveState.Open;
            }

            if (!open.Value && close.Value)
            {
                return ProcessValveState.Closed;
            }

            if (open.Value && close.Value)
            {
                return ProcessValveState.AmbiguousFeedback;
            }

            // Both sensors are off. This gives MotionIncomplete once a command has been issued;
            // otherwise it falls to the switch below, which returns Unknown because _commandedOpen
            // is null.
            if (_commandedOpen.HasValue)
            {
                return ProcessValveState.MotionIncomplete;
            }
        }
        else
        {
            // With only one sensor fitted, its single reading decides both ends. An open sensor
            // that is off reads as Closed, and a close sensor that is off reads as Open, so a
            // valve stopped between the ends is reported as the opposite end.
            if (open is not null)
            {
                return open.Value ? ProcessValveState.Open : ProcessValveState.Closed;
            }

            if (close is not null)
            {
                return close.Value ? ProcessValveState.Closed : ProcessValveState.Open;
            }
        }

        // Reached with no sensors fitted, or with both fitted, both off and no command yet. Then
        // true gives Open, false gives Closed and null gives Unknown.
        return _commandedOpen switch
        {
            true => ProcessValveState.Open,
            false => ProcessValveState.Closed,
            _ => ProcessValveState.Unknown
        };
    }
}
