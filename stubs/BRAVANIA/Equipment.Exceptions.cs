// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Equipment.Exceptions;

/// <summary>Thrown when a trigger is not permitted from the machine's current state.</summary>
public sealed class InvalidStateTransitionException(object? currentState, string trigger)
    : Exception($"状态 {currentState} 不允许触发 {trigger}。")
{
    public object? CurrentState { get; } = currentState;
    public string Trigger { get; } = trigger;
}
