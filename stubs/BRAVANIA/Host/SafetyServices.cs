// Stand-in for the BRAVANIA platform's operation gate and emergency-stop services, held in memory.
using System.Collections.Concurrent;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Safety.Abstractions;

namespace BRAVANIA.Host;

/// <summary>Allows every command except those blocked with <see cref="Block"/>.</summary>
public sealed class OperationGate : IOperationGate
{
    private readonly ConcurrentDictionary<OperationCommand, string> _blocked = new();

    public void Block(OperationCommand command, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        _blocked[command] = reason;
    }

    public void EnsureCanExecute(OperationCommand command, object? context)
    {
        if (_blocked.TryGetValue(command, out var reason))
            throw new InvalidOperationException($"Operation {command} is blocked: {reason}");
    }
}

public sealed class EmergencyStopLatch : IEmergencyStopLatch
{
    private volatile bool _active;
    public bool IsActive => _active;
    public void Activate() => _active = true;
    public void Reset() => _active = false;
}

/// <summary>Records each emergency stop it is asked to execute.</summary>
public sealed class EmergencyStopActuator(ILogService log) : IEmergencyStopActuator
{
    private int _count;
    public int ExecutionCount => Volatile.Read(ref _count);

    public Task ExecuteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var count = Interlocked.Increment(ref _count);
        log.Warn($"Emergency stop executed (#{count}).");
        return Task.CompletedTask;
    }
}
