// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Motion.Abstractions;

public interface IHardwareHandle
{
    string Key { get; }
    string Name { get; }
}

public interface IDigitalInput : IHardwareHandle
{
    int CardId { get; }
    int LocalIndex { get; }
    /// <summary>Logical value (polarity applied).</summary>
    bool Read();
    /// <summary>Waits until the input reads <paramref name="value"/>; false on timeout.</summary>
    Task<bool> WaitAsync(bool value, int timeoutMs, CancellationToken cancellationToken = default);
}

public interface IDigitalOutput : IHardwareHandle
{
    int CardId { get; }
    int LocalIndex { get; }
    bool Read();
    /// <summary>Writes the output; false when the write is rejected.</summary>
    bool Set(bool value);
    Task<bool> SetAsync(bool value, CancellationToken cancellationToken = default);
}

public interface IAnalogInput : IHardwareHandle
{
    int CardId { get; }
    int LocalIndex { get; }
    double Read();
}

public interface IAnalogOutput : IHardwareHandle
{
    double Read();
}

/// <summary>Optional on digital handles: the raw electrical level before polarity.</summary>
public interface IDigitalSignalDiagnostics
{
    bool ReadLevel();
}

public interface IMotionAxis : IHardwareHandle
{
    void Refresh();
    double PositionMm { get; }
    bool IsEnabled { get; }
    bool IsHomed { get; }
    bool IsIdle { get; }
}

/// <summary>Hardware channels by canonical key.</summary>
public interface IHardwareRuntime
{
    IDigitalInput GetDigitalInput(string key);
    IDigitalOutput GetDigitalOutput(string key);
    IAnalogInput GetAnalogInput(string key);
    IAnalogOutput GetAnalogOutput(string key);
    IMotionAxis GetAxis(string key);
}

public interface IMotionRuntimeService
{
    bool IsInitialized { get; }
    string? InitializationError { get; }
}

public interface IPointService;
