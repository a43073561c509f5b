// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Equipment.Operation;

public enum OperationCommand { Start, Stop, Pause, Resume, Reset }

public interface IOperationGate
{
    /// <summary>Throws when the command is not allowed now.</summary>
    void EnsureCanExecute(OperationCommand command, object? context);
}
