// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Equipment.Exceptions;

namespace BRAVANIA.Equipment.StateMachines;

public interface IStateMachine<TState> where TState : struct, Enum
{
    TState CurrentState { get; }
    void Fire(string trigger);
    event EventHandler<StateChangedEventArgs<TState>>? StateChanged;
}

public sealed class StateChangedEventArgs<TState>(TState previous, TState current, string trigger) : EventArgs
{
    public TState Previous { get; } = previous;
    public TState Current { get; } = current;
    public string Trigger { get; } = trigger;
}

/// <summary>Table-driven state machine: transitions are permitted per (state, trigger); Fire moves along one.</summary>
public abstract class StateMachine<TState> : IStateMachine<TState> where TState : struct, Enum
{
    private readonly object _sync = new();
    private readonly Dictionary<(TState From, string Trigger), TState> _transitions = new();
    private TState _state;

    protected StateMachine(TState initialState) => _state = initialState;

    public TState CurrentState { get { lock (_sync) return _state; } }

    public event EventHandler<StateChangedEventArgs<TState>>? StateChanged;

    public void Permit(TState from, string trigger, TState to)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(trigger);
        lock (_sync) _transitions[(from, trigger)] = to;
    }

    /// <summary>Moves along the permitted transition, then raises StateChanged outside the lock.</summary>
    public void Fire(string trigger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(trigger);
        StateChangedEventArgs<TState> args;
        lock (_sync)
        {
            if (!_transitions.TryGetValue((_state, trigger), out var next))
                throw new InvalidStateTransitionException(_state, trigger);
            args = new StateChangedEventArgs<TState>(_state, next, trigger);
            _state = next;
        }
        StateChanged?.Invoke(this, args);
    }
}

public interface IDeviceStateMachine
{
    string MachineId { get; }
    string Domain { get; }
}

public interface IStateMachineRegistry
{
    void Register(IDeviceStateMachine machine);
    bool Unregister(string machineId);
    IDeviceStateMachine? Find(string machineId);
    IEnumerable<IDeviceStateMachine> GetByDomain(string domain);
    IEnumerable<IDeviceStateMachine> All { get; }
}
