/*
 * Drives a pneumatic cylinder through an advance coil and an optional retract coil, then confirms
 * each move by waiting on the origin or actuated input. OnInitialize must resolve every port
 * handle before any command or state query uses them. ExtendAsync and RetractAsync both go through
 * MoveAsync, which writes the coils, records the commanded direction, clears and then sets the
 * feedback-fault flag, and waits for the target sensor within FeedbackTimeoutMs. State is
 * recomputed on every read from the two sensors and the last commanded direction, so no position
 * is cached.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Motion.Abstractions;

namespace Plugin.Platform.Equipment.Components;

/// <summary>
/// 通用气缸部件。
/// 先下发线圈输出，然后等待到位反馈传感器；超时后返回失败结果，由上层判断。
/// </summary>
public sealed class StandardCylinder : PartBase, ICylinderIo
{
    /// <summary>
    /// 最近一次下发的伸出/缩回命令；null 表示尚未下发过命令。
    /// </summary>
    private bool? _commandedExtend;

    /// <summary>
    /// Set when the last move timed out or ended with both sensors on; cleared at the start of
    /// every move, so it only describes the most recent command.
    /// </summary>
    private bool _feedbackFault;

    /// <summary>
    /// 初始化时使用 BRAVANIA.Motion.Abstractions.IHardwareRuntime 绑定硬件端口句柄。
    /// 这样可以保证运行时实例与配置中的硬件解耦。
    /// </summary>
    protected override void OnInitialize()
    {
        // Handles are resolved into locals and assigned to the properties only at the end, so if a
        // lookup throws, none of the properties change.
        var advance = Hardware.GetDigitalOutput(GetPortKey(nameof(Advance)));
        var origin = Hardware.GetDigitalInput(GetPortKey(nameof(OriginSensor)));
        var actuated = Hardware.GetDigitalInput(GetPortKey(nameof(ActuatedSensor)));
        IDigitalOutput? retract = null;
        // Advance and both sensors use GetPortKey and are required; Retract uses
        // GetOptionalPortKey, so a missing key leaves Retract null and the cylinder runs
        // single-coil.
        var retractKey = GetOptionalPortKey(nameof(Retract));
        if (retractKey is not null)
        {
            retract = Hardware.GetDigitalOutput(retractKey);
        }

        Advance = advance;
        OriginSensor = origin;
        ActuatedSensor = actuated;
        Retract = retract;
    }

    /// <summary>
    /// 获取伸出线圈输出。
    /// 由 BRAVANIA.Motion.Abstractions.IDigitalOutput 提供。
    /// </summary>
    public IDigitalOutput Advance { get; private set; } = null!;

    /// <summary>
    /// 获取原位反馈传感器。
    /// 由 BRAVANIA.Motion.Abstractions.IDigitalInput 提供。
    /// </summary>
    public IDigitalInput OriginSensor { get; private set; } = null!;

    /// <summary>
    /// 获取动作位反馈传感器。
    /// 由 BRAVANIA.Motion.Abstractions.IDigitalInput 提供。
    /// </summary>
    public IDigitalInput ActuatedSensor { get; private set; } = null!;

    /// <summary>
    /// 获取可选缩回线圈输出。由 BRAVANIA.Motion.Abstractions.IDigitalOutput 提供。
    /// 若未安装双线圈，则此值为 <see langword="null"/>。
    /// </summary>
    [OptionalSlot]
    public IDigitalOutput? Retract { get; private set; }

    /// <summary>
    /// 获取当前气缸动作状态。
    /// </summary>
    public CylinderState State => ComputeState();

    /// <summary>
    /// 获取是否存在反馈故障（到位超时或原点、动点同时到位）。
    /// </summary>
    public bool FeedbackFault => _feedbackFault;

    /// <summary>
    /// 获取是否伸出到位。
    /// </summary>
    public bool IsExtended => State == CylinderState.Extended;

    /// <summary>
    /// 获取是否缩回到位。
    /// </summary>
    public bool IsRetracted => State == CylinderState.Retracted;

    /// <summary>
    /// 获取是否有缩回线圈。
    /// </summary>
    public bool IsDualCoil => Retract is not null;

    /// <summary>
    /// 伸出气缸并等待动点到位。
    /// </summary>
    public ValueTask<EqpCommandResult> ExtendAsync(CancellationToken cancellationToken) =>
        MoveAsync(extend: true, cancellationToken);

    /// <summary>
    /// 缩回气缸并等待原点到位。
    /// </summary>
    public ValueTask<EqpCommandResult> RetractAsync(CancellationToken cancellationToken) =>
        MoveAsync(extend: false, cancellationToken);

    private ValueTask<EqpCommandResult> MoveAsync(bool extend, CancellationToken cancellationToken) =>
        RunCommandAsync("CylinderOutputFailed", cancellationToken, async ct =>
        {
            // The handles and timeout are read once into locals, so the whole command uses the
            // same values.
            var advance = Advance;
            var origin = OriginSensor;
            var actuated = ActuatedSensor;
            var feedbackTimeoutMs = FeedbackTimeoutMs;

            // Extending energises the advance coil before releasing the retract coil, and
            // retracting does the reverse. On a double-coil cylinder the new coil is therefore
            // driven first. A rejected write throws from WriteOutput and ends the command before
            // _commandedExtend changes.
            if (extend)
            {
                WriteOutput(advance, true);
                if (Retract is not null)
                {
                    WriteOutput(Retract, false);
                }
            }
            else
            {
                if (Retract is not null)
                {
                    WriteOutput(Retract, true);
                }

                WriteOutput(advance, false);
            }

            // The direction is stored before the wait, so while the cylinder travels with both
            // sensors off, ComputeState reports MotionIncomplete instead of Unknown.
            _commandedExtend = extend;
            _feedbackFault = false;
            var sensor = extend ? actuated : origin;
            // Waits for the target input to read true: actuated when extending, origin when
            // retracting. With the default 3000 ms, a cylinder still short of position after 3 s
            // gets a Failed FeedbackTimeout result, not an exception.
            var reached = await sensor.WaitAsync(value: true, timeoutMs: feedbackTimeoutMs, ct).ConfigureAwait(false);
            // A cancellation that arrives as the wait returns is raised as
            // OperationCanceledException rather than reported as a timeout or a success.
            ct.ThrowIfCancellationRequested();
            _feedbackFault = !reached;
            if (!reached)
            {
                var position = extend ? "动点（伸出到位）" : "原点（缩回到位）";
                return new EqpCommandResult(
                    EqpCommandStatus.Failed,
                    "FeedbackTimeout",
                    $"气缸 {DisplayName} {position}等待超时（{feedbackTimeoutMs}ms）",
                    Path);
            }

            // Reaching the target is not enough. If both sensors read true, the move sets
            // _feedbackFault and returns a Faulted result, which is kept separate from the Failed
            // timeout above.
            if (origin.Read() && actuated.Read())
            {
                _feedbackFault = true;
                return EqpCommandResult.Faulted(
                    Path,
                    "CylinderFeedbackConflict",
                    $"气缸 {DisplayName} 原点、动点同时到位");
            }

            return EqpCommandResult.Succeeded(Path);
        });

    /// <summary>
    /// 写入线圈输出；硬件拒绝写入时抛出异常。
    /// </summary>
    private static void WriteOutput(IDigitalOutput output, bool value)
    {
        if (!output.Set(value))
        {
            throw new InvalidOperationException($"气缸线圈 {output.Name} 写入被硬件拒绝。");
        }
    }

    /// <summary>
    /// 按双传感器判定状态：两路均无效且已下发过命令时为动作未完成，其余情况为未知。
    /// </summary>
    private CylinderState ComputeState()
    {
        if (!IsInitialized)
        {
            return CylinderState.Unknown;
        }

        // Each sensor is read through ?. so that, if either property is null, the result falls
        // through to Unknown.
        var actuated = ActuatedSensor?.Read();
        var origin = OriginSensor?.Read();
        if (actuated is not null && origin is not null)
        {
            if (actuated.Value && !origin.Value)
            {
                return CylinderState.Extended;
            }

            if (!actuated.Value && origin.Value)
            {
                return CylinderState.Retracted;
            }

            if (actuated.Value && origin.Value)
            {
                return CylinderState.AmbiguousFeedback;
            }

            // Both sensors are off. This gives MotionIncomplete once any command has been issued;
            // before the first command _commandedExtend is null and the result is Unknown.
            if (_commandedExtend.HasValue)
            {
                return CylinderState.MotionIncomplete;
            }
        }

        return CylinderState.Unknown;
    }

    /// <summary>获取到位等待超时（毫秒）。</summary>
    [Display(
        Name = "到位超时",
        ShortName = "ms",
        GroupName = "反馈",
        Description = "伸出或缩回后等待到位传感器的最长时间。",
        Order = 10)]
    [DefaultValue( 3000 )]
    [Range(1, 600_000)]
    public int FeedbackTimeoutMs { get; private set; } = 3000;
}
