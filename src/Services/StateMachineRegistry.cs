/*
 * Holds the device state machines known to the host in a concurrent dictionary keyed by MachineId
 * with ordinal comparison, so registration and lookup can run from several threads. Ids are
 * unique, and a second registration with the same id throws instead of replacing the first.
 */
using System.Collections.Concurrent;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

/// <summary>设备状态机注册表实现（宿主侧 DI 组件）。</summary>
[Singleton<IStateMachineRegistry>]
public sealed class StateMachineRegistry : IStateMachineRegistry
{
	private readonly ConcurrentDictionary<string, IDeviceStateMachine> _byId =
		new ConcurrentDictionary<string, IDeviceStateMachine>(StringComparer.Ordinal);

	public void Register(IDeviceStateMachine machine)
	{
		if (machine is null) throw new ArgumentNullException(nameof(machine));
		if (string.IsNullOrEmpty(machine.MachineId)) throw new ArgumentException("MachineId 不能为空", nameof(machine));
		if (!_byId.TryAdd(machine.MachineId, machine))
			throw new InvalidOperationException(
				"MachineId '" + machine.MachineId + "' 已被注册（重复注册被拒）。");
	}

	public bool Unregister(string machineId)
	{
		// Null or empty ids count as not found rather than throwing.
		if (string.IsNullOrEmpty(machineId)) return false;
		return _byId.TryRemove(machineId, out _);
	}

	public IDeviceStateMachine? Find(string machineId)
	{
		if (string.IsNullOrEmpty(machineId)) return null;
		return _byId.TryGetValue(machineId, out var m) ? m : null;
	}

	public IEnumerable<IDeviceStateMachine> GetByDomain(string domain)
	{
		if (string.IsNullOrEmpty(domain)) return Array.Empty<IDeviceStateMachine>();
		// The filter is lazy, so it reflects the registry at the moment of enumeration, and domain
		// matching is case-sensitive.
		return _byId.Values.Where(m =>
			string.Equals(m.Domain, domain, StringComparison.Ordinal));
	}

	public IEnumerable<IDeviceStateMachine> All => _byId.Values;
}
