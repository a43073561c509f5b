// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Equipment.Capabilities;

public enum EqpCommandStatus { Succeeded, Failed, Faulted }

/// <summary>Outcome of a part command, with the path of the part that ran it.</summary>
public sealed class EqpCommandResult(EqpCommandStatus status, string code, string message, string path)
{
    public EqpCommandStatus Status { get; } = status;
    public string Code { get; } = code;
    public string Message { get; } = message;
    public string Path { get; } = path;
    public bool IsSuccess => Status == EqpCommandStatus.Succeeded;

    public static EqpCommandResult Succeeded(string path, string? code = null, string? message = null)
        => new(EqpCommandStatus.Succeeded, code ?? string.Empty, message ?? string.Empty, path);

    public static EqpCommandResult Faulted(string path, string code, string message)
        => new(EqpCommandStatus.Faulted, code, message, path);
}

public readonly record struct Pressure(double Pascal);
public readonly record struct Power(double Watts);
public readonly record struct FlowRate(double Sccm);
public readonly record struct PlasmaPowerSupplyKey(string Value);

public enum CylinderState { Unknown, Extended, Retracted, AmbiguousFeedback, MotionIncomplete }
public enum ProcessValveState { Unknown, Open, Closed, AmbiguousFeedback, MotionIncomplete }
public enum VacPumpState { Unknown, Running, Stopped, Faulted }
public enum PressureCtrlMode { Position, Pressure }
public enum PlasmaPowerSupplyState { Disabled, Enabled, InterlockFault }

public interface ICylinder
{
    string Key { get; }
    string DisplayName { get; }
    string Reference { get; }
    CylinderState State { get; }
    bool IsExtended { get; }
    bool IsRetracted { get; }
    ValueTask<EqpCommandResult> ExtendAsync(CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> RetractAsync(CancellationToken cancellationToken);
}

/// <summary>A cylinder driven by coil outputs and feedback sensors.</summary>
public interface ICylinderIo : ICylinder;

public interface IProcessValve
{
    string Key { get; }
    string DisplayName { get; }
    string Reference { get; }
    ProcessValveState State { get; }
    bool IsOpen { get; }
    ValueTask<EqpCommandResult> OpenAsync(CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> CloseAsync(CancellationToken cancellationToken);
}

/// <summary>A process valve driven by coil outputs and optional feedback sensors.</summary>
public interface IProcessValveIo : IProcessValve;

public interface IVacPump
{
    string Key { get; }
    string DisplayName { get; }
    string Reference { get; }
    VacPumpState State { get; }
    bool IsRunning { get; }
    ValueTask<EqpCommandResult> StartAsync(CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> StopAsync(CancellationToken cancellationToken);
}

public interface IVacGauge
{
    double Raw { get; }
    Pressure Pressure { get; }
    bool IsValid { get; }
}

public interface IMassFlowCtrl
{
    string Key { get; }
    string DisplayName { get; }
    string Reference { get; }
    FlowRate RequestedFlow { get; }
    FlowRate ActualFlow { get; }
    FlowRate MaximumFlow { get; }
    bool IsValveOpen { get; }
    ValueTask<EqpCommandResult> SetFlowAsync(FlowRate flow, CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> CloseAsync(CancellationToken cancellationToken);
}

public interface IPressureCtrl
{
    string Key { get; }
    string DisplayName { get; }
    string Reference { get; }
    PressureCtrlMode Mode { get; }
    double PositionPercent { get; }
    Pressure PressureSetpoint { get; }
    ValueTask<EqpCommandResult> SetModeAsync(PressureCtrlMode mode, CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> SetPositionAsync(double percent, CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> SetPressureAsync(Pressure pressure, CancellationToken cancellationToken);
}

public interface IPlasmaPowerSupply
{
    PlasmaPowerSupplyKey Key { get; }
    string DisplayName { get; }
    string Reference { get; }
    PlasmaPowerSupplyState State { get; }
    Power RequestedPower { get; }
    Power ActualPower { get; }
    Power ReflectedPower { get; }
    ValueTask<EqpCommandResult> SetPowerAsync(Power power, CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> EnableAsync(CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> DisableAsync(CancellationToken cancellationToken);
}

public sealed record VacChamberSnapshot(string State);

public interface IVacChamber
{
    VacChamberSnapshot GetSnapshot();
}
