/*
 * Keeps the mapping from equipment states to entry flows in two forms: draft overrides edited
 * through the machine document, and fixed behavior snapshots built by Apply. Validate checks the
 * captured definition's overrides against a flow project. Apply reruns Validate, hashes the merged
 * bindings into a content-derived snapshot id, writes the snapshot to a JSON store, and then asks
 * the activation service to activate it together with a machine-catalog reference. On
 * construction, stored snapshots are reloaded, and the one named by the current activation becomes
 * active. After construction, the active snapshot and the snapshot table are changed under _gate.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Equipment.StateMachines;
using BRAVANIA.Equipment.States;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

public sealed record StateBehaviorSelection(
	Guid ActivationId,
	string BindingSnapshotId,
	StateFlowBindingDef Binding);

/// <summary>工程配置阶段状态 ↔ 入口 Flow 绑定服务。</summary>
[Singleton<IStateFlowBindingService>]
internal sealed class StateFlowBindingService : IStateFlowBindingService
{
	private readonly IActiveMachineDefinition _definition;
	private readonly IMachineDocument _document;
	private readonly MachineDefinitionSource _machine;
	private readonly IMachineActivationService _activation;
	private readonly IJsonStore _json;
	private readonly string _snapshotPath;
	/// <summary>
	/// Null until Apply succeeds or the restore step finds a matching snapshot.
	/// </summary>
	private MachineBehaviorSnapshot? _activeSnapshot;
	private readonly object _gate = new();
	/// <summary>
	/// Every known snapshot, keyed by SnapshotId with ordinal comparison; the whole table is
	/// written to _snapshotPath on each persist.
	/// </summary>
	private readonly Dictionary<string, MachineBehaviorSnapshot> _snapshots = new(StringComparer.Ordinal);

	public StateFlowBindingService(
		IActiveMachineDefinition definition,
		IMachineDocument document,
		MachineDefinitionSource machine,
		IMachineActivationService activation,
		IStoragePathService storage,
		IJsonStore json)
	{
		_definition = definition;
		_document = document;
		_machine = machine ?? throw new ArgumentNullException(nameof(machine));
		_activation = activation ?? throw new ArgumentNullException(nameof(activation));
		ArgumentNullException.ThrowIfNull(storage);
		_json = json ?? throw new ArgumentNullException(nameof(json));
		_snapshotPath = storage.GetStatePath("configuration", "flow-binding-snapshots.json");
		// Runs during construction, so a missing or unreadable snapshot file leaves the service
		// with no active snapshot rather than failing startup.
		RestoreActiveSnapshot();
	}

	public MachineBehaviorSnapshot? ActiveSnapshot
	{
		get
		{
			lock (_gate) return _activeSnapshot;
		}
	}

	public event EventHandler? SnapshotChanged;

	/// <summary>
	/// Reads the document's edit snapshot rather than the captured definition, so overrides saved
	/// by SetOverride show here; with no error list, overrides for non-flow states are dropped
	/// silently.
	/// </summary>
	public IReadOnlyDictionary<EquipmentState, StateFlowBindingDef> GetDraftBindings()
	{
		var snapshot = _document.BeginEdit();
		return new ReadOnlyDictionary<EquipmentState, StateFlowBindingDef>(
			Merge(snapshot.Definition.Behavior, null));
	}

	public StateFlowBindingValidationResult Validate(StateFlowProjectDescriptor project)
	{
		ArgumentNullException.ThrowIfNull(project);
		var errors = new List<string>();
		var warnings = new List<string>();
		// Validate and Apply read the captured definition, not the document draft used by
		// GetDraftBindings and the override methods.
		var behavior = _definition.Capture().Behavior;
		ValidateProject(project, errors);
		// Merge keeps only the last override per state, so duplicates are reported here before
		// they would be lost.
		var duplicates = behavior.Overrides.GroupBy(item => item.State).Where(group => group.Count() > 1).Select(group => group.Key).ToArray();
		foreach (var duplicate in duplicates)
			errors.Add($"状态 {duplicate} 存在重复工程覆写。");
		var bindings = Merge(behavior, errors);

		// Every state with a flow policy needs a binding; a missing one is an error, and the
		// remaining checks for that state are skipped.
		foreach (var state in EqpStateMachineDef.FlowPolicies.Keys)
		{
			if (!bindings.TryGetValue(state, out var binding))
			{
				errors.Add($"动作态 {state} 缺少必需的入口 Flow 绑定。");
				continue;
			}
			ValidateBinding(state, binding, project, errors);
			// Only the Running state on the EspFlow channel is checked against flows that contain
			// raw endpoint nodes.
			if (state == EquipmentState.Running &&
				binding.Channel == StateFlowChannel.EspFlow &&
				project.RawEndpointFlowIds.Contains(binding.FlowId))
			{
				errors.Add($"生产入口 Flow {binding.FlowId:D} 直接或间接包含 SetDO/WaitDI 裸端点节点，拒绝应用。");
			}
		}
		// Optional bindings on flow states add a warning rather than an error.
		foreach (var (state, binding) in bindings)
		{
			if (!EqpStateMachineDef.IsFlowState(state))
				errors.Add($"被动态 {state} 不允许绑定入口 Flow。");
			else if (!binding.Required)
				warnings.Add($"动作态 {state} 的绑定被标记为可选；生产机型建议保持必需。");
		}
		return new StateFlowBindingValidationResult
		{
			Errors = errors.AsReadOnly(),
			Warnings = warnings.AsReadOnly()
		};
	}

	public MachineBehaviorSnapshot Apply(StateFlowProjectDescriptor project)
	{
		ArgumentNullException.ThrowIfNull(project);
		// Any validation error stops Apply, and all the messages are joined into one exception.
		var validation = Validate(project);
		if (!validation.IsValid)
			throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Errors));
		var behavior = _definition.Capture().Behavior;
		var bindings = Merge(behavior, null);
		// FlowSlots gets its own copy of the merged dictionary, so the snapshot does not share it.
		var snapshot = new MachineBehaviorSnapshot
		{
			SnapshotId = ComputeSnapshotId(project, bindings),
			MachineId = _machine.MachineId,
			MachineFamilyId = _machine.MachineDef.MachineFamilyId,
			MachineFamilyVersion = _machine.MachineDef.MachineFamilyVersion,
			ProjectId = project.ProjectId,
			ProjectVersion = project.ProjectVersion.Trim(),
			FlowSlots = new ReadOnlyDictionary<EquipmentState, StateFlowBindingDef>(new Dictionary<EquipmentState, StateFlowBindingDef>(bindings))
		};
		// The candidate is stored before activation. If Activate fails, the candidate stays in the
		// store and the file but does not become active, and no event is raised.
		PersistCandidate(snapshot);
		var machineIdentity = $"{snapshot.MachineId}|{snapshot.MachineFamilyId}|{snapshot.MachineFamilyVersion}";
		// The machine reference uses one SHA-256 hex digest of id, family and family version as
		// both its id and its content hash. The flow-binding reference likewise passes the
		// snapshot id twice, which is the equality RestoreActiveSnapshot checks.
		var machineHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineIdentity)));
		var result = _activation.Activate(
			new ConfigurationSnapshotRef(
				ConfigurationSnapshotDomain.MachineCatalog,
				machineHash,
				machineHash,
				snapshot.MachineFamilyVersion),
			new ConfigurationSnapshotRef(
				ConfigurationSnapshotDomain.FlowBinding,
				snapshot.SnapshotId,
				snapshot.SnapshotId,
				snapshot.ProjectVersion));
		if (!result.Success)
			throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors));
		lock (_gate)
			_activeSnapshot = snapshot;
		// Raised outside the lock, after ActiveSnapshot already returns the new snapshot.
		SnapshotChanged?.Invoke(this, EventArgs.Empty);
		return snapshot;
	}

	private void PersistCandidate(MachineBehaviorSnapshot snapshot)
	{
		lock (_gate)
		{
			// The file is written from a copy, and the in-memory table changes only after
			// WriteAtomic returns, so a write that throws leaves _snapshots as it was. Applying
			// identical bindings again gives the same id and overwrites that entry.
			var next = new Dictionary<string, MachineBehaviorSnapshot>(_snapshots, StringComparer.Ordinal)
			{
				[snapshot.SnapshotId] = snapshot
			};
			_json.WriteAtomic(_snapshotPath, next);
			_snapshots[snapshot.SnapshotId] = snapshot;
		}
	}

	/// <summary>
	/// Restored only when the active activation's FlowBinding reference names a stored
	/// snapshot whose id also equals the reference's content hash.
	/// </summary>
	private void RestoreActiveSnapshot()
	{
		try
		{
			if (File.Exists(_snapshotPath))
			{
				// A null read result becomes an exception so that it falls into the catch below.
				var stored = _json.ReadOrDefault<Dictionary<string, MachineBehaviorSnapshot>>(_snapshotPath) ??
					throw new InvalidDataException("FlowBinding 快照文件无法读取。");
				foreach (var (key, value) in stored)
				{
					// Each entry's key must equal its own SnapshotId; a mismatched or null entry is
					// skipped, so the others are kept and written back by a later PersistCandidate.
					if (value is null || !StringComparer.Ordinal.Equals(key, value.SnapshotId))
						continue;
					_snapshots[key] = value;
				}
			}
			// With no active activation or no FlowBinding reference, no snapshot is active, though
			// the stored ones stay loaded.
			var active = _activation.ActiveActivation;
			if (active?.Snapshots.TryGetValue(ConfigurationSnapshotDomain.FlowBinding,
				out var reference) == true &&
				_snapshots.TryGetValue(reference.SnapshotId, out var snapshot) &&
				StringComparer.Ordinal.Equals(snapshot.SnapshotId, reference.ContentHash))
			{
				_activeSnapshot = snapshot;
			}
		}
		catch (Exception)
		{
			// Any failure discards every loaded snapshot, so the next PersistCandidate rewrites
			// the file with only its new candidate.
			_activeSnapshot = null;
			_snapshots.Clear();
		}
	}

	/// <summary>
	/// Rejects non-flow states and incomplete identities before touching the document. It then
	/// replaces any existing override for the state, so this path leaves one override per state,
	/// with the version stored trimmed.
	/// </summary>
	public void SetOverride(EquipmentState state, StateFlowBindingDef binding)
	{
		ArgumentNullException.ThrowIfNull(binding);
		if (!EqpStateMachineDef.IsFlowState(state))
			throw new ArgumentException($"状态 {state} 不允许绑定入口 Flow。", nameof(state));
		ValidateIdentity(binding);
		var snapshot = _document.BeginEdit();
		var behavior = snapshot.Definition.Behavior;
		behavior.Overrides.RemoveAll(item => item.State == state);
		behavior.Overrides.Add(new StateFlowBindingOverrideOptions
		{
			State = state,
			ProjectId = binding.ProjectId,
			ProjectVersion = binding.ProjectVersion.Trim(),
			FlowId = binding.FlowId,
			Channel = binding.Channel,
			CodeHandlerKey = binding.CodeHandlerKey,
			Required = binding.Required,
			Source = binding.Source
		});
		_document.Save(snapshot);
	}

	public void RevertOverride(EquipmentState state)
	{
		var snapshot = _document.BeginEdit();
		var behavior = snapshot.Definition.Behavior;
		// Saves only when an override was actually removed.
		if (behavior.Overrides.RemoveAll(item => item.State == state) > 0)
			_document.Save(snapshot);
	}

	/// <summary>
	/// When an override repeats a state, the later one wins. A null ProjectVersion becomes empty,
	/// which ValidateIdentity then rejects.
	/// </summary>
	private static Dictionary<EquipmentState, StateFlowBindingDef> Merge(MachineBehaviorOptions options, List<string>? errors)
	{
		var result = new Dictionary<EquipmentState, StateFlowBindingDef>();
		foreach (var item in options.Overrides)
		{
			if (!EqpStateMachineDef.IsFlowState(item.State))
			{
				errors?.Add($"工程覆写包含不允许绑定 Flow 的状态 {item.State}。");
				continue;
			}
			result[item.State] = new StateFlowBindingDef
			{
				ProjectId = item.ProjectId,
				ProjectVersion = item.ProjectVersion?.Trim() ?? string.Empty,
				FlowId = item.FlowId,
				Channel = item.Channel,
				CodeHandlerKey = item.CodeHandlerKey,
				Required = item.Required,
				Source = item.Source
			};
		}
		return result;
	}

	private static void ValidateProject(StateFlowProjectDescriptor project, List<string> errors)
	{
		if (project.ProjectId == Guid.Empty) errors.Add("当前流程项目缺少 ProjectId。");
		if (string.IsNullOrWhiteSpace(project.ProjectVersion)) errors.Add("当前流程项目缺少 ProjectVersion。");
	}

	private static void ValidateBinding(EquipmentState state, StateFlowBindingDef binding, StateFlowProjectDescriptor project, List<string> errors)
	{
		// An identity failure becomes an error message prefixed with the state and ends the checks
		// for this binding.
		try { ValidateIdentity(binding); }
		catch (ArgumentException ex) { errors.Add($"动作态 {state}: {ex.Message}"); return; }
		// Code-handler bindings are not checked against the project's id, version or flows.
		if (binding.Channel == StateFlowChannel.CodeHandler)
		{
			if (string.IsNullOrWhiteSpace(binding.CodeHandlerKey))
				errors.Add($"动作态 {state} 的代码通道缺少 CodeHandlerKey。");
			return;
		}
		if (binding.ProjectId != project.ProjectId)
			errors.Add($"动作态 {state} 的 ProjectId 与当前工程不一致。");
		// Ordinal comparison against the trimmed project version, as bindings are stored trimmed.
		if (!string.Equals(binding.ProjectVersion, project.ProjectVersion.Trim(), StringComparison.Ordinal))
			errors.Add($"动作态 {state} 的 ProjectVersion 与当前工程不一致。");
		if (binding.FlowId == Guid.Empty || !project.Flows.ContainsKey(binding.FlowId))
			errors.Add($"动作态 {state} 引用的 FlowId {binding.FlowId:D} 不存在。");
	}

	/// <summary>
	/// FlowId may be empty only on the code-handler channel, where CodeHandlerKey is required
	/// instead; the first rule that fails throws.
	/// </summary>
	private static void ValidateIdentity(StateFlowBindingDef binding)
	{
		if (binding.ProjectId == Guid.Empty)
			throw new ArgumentException("ProjectId 不能为空。", nameof(binding));
		if (string.IsNullOrWhiteSpace(binding.ProjectVersion))
			throw new ArgumentException("ProjectVersion 不能为空。", nameof(binding));
		if (binding.FlowId == Guid.Empty && binding.Channel != StateFlowChannel.CodeHandler)
			throw new ArgumentException("FlowId 不能为空。", nameof(binding));
		if (binding.Channel == StateFlowChannel.CodeHandler && string.IsNullOrWhiteSpace(binding.CodeHandlerKey))
			throw new ArgumentException("代码通道必须声明 CodeHandlerKey。", nameof(binding));
	}

	private string ComputeSnapshotId(
		StateFlowProjectDescriptor project,
		IReadOnlyDictionary<EquipmentState, StateFlowBindingDef> bindings)
	{
		// Joins machine identity, project and every binding field with '|' and ':' and hashes the
		// result with SHA-256 into 64 uppercase hex characters. Bindings are ordered by state, so
		// the same set always gives the same id whatever the dictionary order.
		var builder = new StringBuilder()
			.Append(_machine.MachineId).Append('|')
			.Append(_machine.MachineDef.MachineFamilyId).Append('|')
			.Append(_machine.MachineDef.MachineFamilyVersion).Append('|')
			.Append(project.ProjectId.ToString("D")).Append('|')
			.Append(project.ProjectVersion.Trim());
		foreach (var (state, binding) in bindings.OrderBy(item => item.Key))
			builder.Append('|').Append(state).Append(':')
				.Append(binding.ProjectId.ToString("D")).Append(':')
				.Append(binding.ProjectVersion).Append(':')
				.Append(binding.FlowId.ToString("D")).Append(':')
				.Append(binding.Channel).Append(':')
				.Append(binding.CodeHandlerKey ?? string.Empty).Append(':')
				.Append(binding.Required).Append(':')
				.Append(binding.Source);
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
	}
}
