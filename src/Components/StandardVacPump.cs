/*
 * Switches a vacuum pump through a single run output and reports its state from optional running
 * and fault inputs. OnInitialize binds the required Run output and whichever optional inputs have
 * configured keys. StartAsync and StopAsync both go through SetRunningAsync, which writes the
 * output and records the command in _commandedRun only when the write succeeds. ComputeState ranks
 * its sources: the fault input first, then the running input, and the recorded command only when
 * no running input exists.
 */
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Motion.Abstractions;

namespace Plugin.Platform.Equipment.Components;

/// <summary>
/// 通用真空泵部件。
/// 运行反馈与故障反馈均为可选；无运行反馈时按最近一次命令判定状态。
/// </summary>
public sealed class StandardVacPump : PartBase, IVacPump
{
    /// <summary>
    /// Defaults to false, so a pump without a running input reads Stopped until a Start succeeds.
    /// </summary>
    private bool _commandedRun;

    /// <summary>
    /// 初始化时使用 BRAVANIA.Motion.Abstractions.IHardwareRuntime 绑定硬件端口句柄。
    /// 这样可以保证运行时实例与配置中的硬件解耦。
    /// </summary>
    protected override void OnInitialize()
    {
        var run = Hardware.GetDigitalOutput(GetPortKey(nameof(Run)));
        IDigitalInput? running = null;
        // Running and Fault are optional; a missing key leaves the property null, and ComputeState
        // then skips that source.
        var runningKey = GetOptionalPortKey(nameof(Running));
        if (runningKey is not null)
        {
            running = Hardware.GetDigitalInput(runningKey);
        }

        IDigitalInput? fault = null;
        var faultKey = GetOptionalPortKey(nameof(Fault));
        if (faultKey is not null)
        {
            fault = Hardware.GetDigitalInput(faultKey);
        }

        Run = run;
        Running = running;
        Fault = fault;
    }

    /// <summary>
    /// 获取真空泵 Run 控制输出。由 BRAVANIA.Motion.Abstractions.IDigitalOutput 提供。
    /// </summary>
    public IDigitalOutput Run { get; private set; } = null!;

    /// <summary>
    /// 获取可选真空泵运行反馈传感器。由 BRAVANIA.Motion.Abstractions.IDigitalInput 提供。
    /// 无反馈口时基于 <see cref="_commandedRun"/> 维持命令态判定。
    /// </summary>
    [OptionalSlot]
    public IDigitalInput? Running { get; private set; }

    /// <summary>
    /// 获取可选真空泵故障传感器。由 BRAVANIA.Motion.Abstractions.IDigitalInput 提供。
    /// </summary>
    [OptionalSlot]
    public IDigitalInput? Fault { get; private set; }

    /// <summary>
    /// 获取当前泵状态。未初始化为未知；故障信号高强制故障；有反馈则取反馈，无反馈取命令。
    /// </summary>
    public VacPumpState State => ComputeState();

    /// <summary>
    /// 获取是否正在运行。
    /// </summary>
    public bool IsRunning => State == VacPumpState.Running;

    /// <summary>
    /// 启动真空泵。
    /// </summary>
    public ValueTask<EqpCommandResult> StartAsync(CancellationToken cancellationToken) =>
        SetRunningAsync(running: true, cancellationToken);

    /// <summary>
    /// 停止真空泵。
    /// </summary>
    public ValueTask<EqpCommandResult> StopAsync(CancellationToken cancellationToken) =>
        SetRunningAsync(running: false, cancellationToken);

    private ValueTask<EqpCommandResult> SetRunningAsync(bool running, CancellationToken cancellationToken) =>
        RunCommandAsync("VacPumpOutputFailed", cancellationToken, _ =>
        {
            // A rejected write returns a Faulted result instead of throwing, and no feedback is
            // awaited, so success only means the output was accepted.
            if (!Run.Set(running))
            {
                return ValueTask.FromResult(EqpCommandResult.Faulted(
                    Path,
                    "VacPumpOutputFailed",
                    $"真空泵 {DisplayName} 启停输出写入失败。"));
            }

            // Updated only after the write succeeds, so a rejected Start leaves the command-based
            // state at its previous value.
            _commandedRun = running;
            return ValueTask.FromResult(EqpCommandResult.Succeeded(Path, "OutputApplied", "真空泵启停输出已下发。"));
        });

    /// <summary>
    /// 未初始化为未知；故障反馈优先；其次运行反馈；无运行反馈时取最近一次命令。
    /// </summary>
    private VacPumpState ComputeState()
    {
        if (!IsInitialized)
        {
            return VacPumpState.Unknown;
        }

        // A fault input reading true overrides every other source. Without a fault input the
        // comparison is null == true, which is false, and the check is skipped.
        if (Fault?.Read() == true)
        {
            return VacPumpState.Faulted;
        }

        if (Running is not null)
        {
            return Running.Read() ? VacPumpState.Running : VacPumpState.Stopped;
        }

        // With no running input, the state is the last successfully written command, whatever the
        // pump is actually doing.
        return _commandedRun ? VacPumpState.Running : VacPumpState.Stopped;
    }
}
