// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Equipment.Maintenance;

public sealed record HardwareUsageCounterDefinition(
    string CounterKey, string PartPath, string PartDisplayName, string OperationKey,
    string OperationDisplayName, long DueCount, double WarnRatio);

public interface IHardwareUsageRecorder
{
    void Register(HardwareUsageCounterDefinition definition);
}
