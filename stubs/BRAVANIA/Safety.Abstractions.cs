// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Safety.Abstractions;

public interface IEmergencyStopActuator
{
    Task ExecuteAsync(CancellationToken cancellationToken);
}

public interface IEmergencyStopLatch
{
    void Activate();
    void Reset();
}
