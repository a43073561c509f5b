// Stand-in for a BRAVANIA platform service (alarm system) used by the example host and the tests.
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Models;

namespace BRAVANIA.Host;

/// <summary>Keeps the active alarms in memory, one per alarm id.</summary>
public sealed class InMemoryAlarmSystem : IAlarmSystem
{
    private readonly List<AlarmRaiseRequest> _active = [];

    public IReadOnlyCollection<AlarmRaiseRequest> Active
    {
        get { lock (_active) return _active.ToArray(); }
    }

    public void Raise(AlarmRaiseRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_active)
        {
            var index = _active.FindIndex(a => a.AlarmId == request.AlarmId);
            if (index >= 0) _active[index] = request;
            else _active.Add(request);
        }
    }

    public void Clear(string alarmId, AlarmOperationContext context)
    {
        lock (_active) _active.RemoveAll(a => a.AlarmId == alarmId);
    }
}
