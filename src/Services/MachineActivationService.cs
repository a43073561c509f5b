/*
 * Builds a machine activation from caller-supplied machine catalog and flow binding snapshot
 * references plus snapshots captured from the registered providers. It derives a deterministic id
 * by hashing all the references, writes the record atomically to a JSON state file, and only then
 * makes it the active record. At construction it restores the saved record and checks it: the
 * required domains must be present, the stored id must match a fresh hash, and each provider's
 * current capture must still match. Any restore failure leaves no active record and sets a block
 * reason instead of throwing. All reads and writes of the active state go through one lock.
 */
using System.Security.Cryptography;
using System.Text;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.Registration;
namespace Plugin.Platform.Equipment.Services;

[Singleton<IMachineActivationService>]
internal sealed class MachineActivationService : IMachineActivationService
{
    /// <summary>
    /// Each of these domains needs exactly one provider, in both Activate and Restore.
    /// </summary>
    private static readonly ConfigurationSnapshotDomain[] ProviderDomains =
    [
        ConfigurationSnapshotDomain.EquipmentTopology,
        ConfigurationSnapshotDomain.SystemProfile,
        ConfigurationSnapshotDomain.PlatformCapability,
    ];

    /// <summary>
    /// A provider for these domains may be absent, but if one is registered it must be the only
    /// one.
    /// </summary>
    private static readonly ConfigurationSnapshotDomain[] OptionalProviderDomains =
    [
        ConfigurationSnapshotDomain.InterlockPolicy,
    ];

    /// <summary>
    /// A restored record must contain every one of these domains; InterlockPolicy is not checked,
    /// so a record without it can still restore.
    /// </summary>
    private static readonly ConfigurationSnapshotDomain[] RequiredDomains =
    [
        ConfigurationSnapshotDomain.MachineCatalog,
        ConfigurationSnapshotDomain.FlowBinding,
        ConfigurationSnapshotDomain.EquipmentTopology,
        ConfigurationSnapshotDomain.SystemProfile,
        ConfigurationSnapshotDomain.PlatformCapability,
    ];

    private readonly IReadOnlyList<IConfigurationSnapshotProvider> _providers;
    private readonly IJsonStore _json;
    private readonly string _path;
    /// <summary>
    /// Guards _active and _blockReason so the two always change together.
    /// </summary>
    private readonly object _gate = new();
    private MachineActivationRecord? _active;
    private string? _blockReason;

    public MachineActivationService(IEnumerable<IConfigurationSnapshotProvider> providers, IStoragePathService storage, IJsonStore json)
    {
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(storage);
        // Materialised once so the repeated Where and SingleOrDefault queries all see the same
        // provider set.
        _providers = providers.ToArray();
        _json = json ?? throw new ArgumentNullException(nameof(json));
        _path = storage.GetStatePath("configuration", "machine-activation.json");
        // Runs during construction, so ActiveActivation and BlockReason reflect the persisted
        // state before any caller reads them.
        Restore();
    }

    public MachineActivationRecord? ActiveActivation { get { lock (_gate) return _active; } }
    public string? BlockReason { get { lock (_gate) return _blockReason; } }

    public MachineActivationResult Activate(ConfigurationSnapshotRef machine, ConfigurationSnapshotRef flowBinding)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(flowBinding);
        // The whole validate, capture and persist sequence is serialised so two concurrent
        // activations cannot interleave their writes.
        lock (_gate)
        {
            var errors = new List<string>();
            ValidateRef(machine, ConfigurationSnapshotDomain.MachineCatalog, errors);
            ValidateRef(flowBinding, ConfigurationSnapshotDomain.FlowBinding, errors);
            // The caller's two references are seeded first; the provider loops then add one entry
            // per domain whose candidate is valid.
            var snapshots = new Dictionary<ConfigurationSnapshotDomain, ConfigurationSnapshotRef>
            {
                [ConfigurationSnapshotDomain.MachineCatalog] = machine,
                [ConfigurationSnapshotDomain.FlowBinding] = flowBinding
            };
            foreach (var domain in ProviderDomains)
            {
                // Take(2) is enough to tell zero, one and many providers apart without enumerating
                // the rest.
                var matches = _providers.Where(x => x.Domain == domain).Take(2).ToArray();
                if (matches.Length != 1)
                {
                    errors.Add(matches.Length == 0 ? $"缺少 {domain} 候选提供器。" : $"{domain} 存在多个候选提供器。");
                    continue;
                }
                ConfigurationSnapshotCandidate candidate;
                try { candidate = matches[0].Capture(); }
                catch (Exception ex) { errors.Add($"{domain} 候选采集失败：{ex.Message}"); continue; }
                if (candidate is null) { errors.Add($"{domain} 候选为空。"); continue; }
                ValidateRef(candidate.Snapshot, domain, errors);
                // A candidate's own errors are collected with a domain prefix, so one failing
                // domain does not hide problems in the others.
                errors.AddRange(candidate.Errors.Select(x => $"{domain}: {x}"));
                if (candidate.IsValid) snapshots[domain] = candidate.Snapshot;
            }
            foreach (var domain in OptionalProviderDomains)
            {
                var matches = _providers.Where(x => x.Domain == domain).Take(2).ToArray();
                if (matches.Length == 0) continue;
                if (matches.Length > 1) { errors.Add($"{domain} 存在多个候选提供器。"); continue; }
                ConfigurationSnapshotCandidate candidate;
                try { candidate = matches[0].Capture(); }
                catch (Exception ex) { errors.Add($"{domain} 候选采集失败：{ex.Message}"); continue; }
                if (candidate is null) { errors.Add($"{domain} 候选为空。"); continue; }
                ValidateRef(candidate.Snapshot, domain, errors);
                errors.AddRange(candidate.Errors.Select(x => $"{domain}: {x}"));
                if (candidate.IsValid) snapshots[domain] = candidate.Snapshot;
            }
            // Any collected error aborts before hashing or writing, and the current active record
            // stays as it was.
            if (errors.Count > 0) return new(false, null, errors.AsReadOnly());
            var record = new MachineActivationRecord(ComputeActivationId(snapshots), snapshots, DateTime.UtcNow);
            // The record is persisted before the in-memory state is updated, so a failed write
            // leaves the previous activation and block reason untouched.
            try { _json.WriteAtomic(_path, record); }
            catch (Exception ex) { return new(false, null, [$"Activation 持久化失败：{ex.Message}"]); }
            _active = record; _blockReason = null;
            return new(true, record, []);
        }
    }

    private void Restore()
    {
        lock (_gate)
        {
            // A missing file is an expected first-run state, so it sets a block reason without
            // going through the exception path.
            if (!File.Exists(_path)) { _blockReason = "尚未创建活动配置。"; return; }
            try
            {
                var record = _json.ReadOrDefault<MachineActivationRecord>(_path);
                if (record?.Snapshots is null) throw new InvalidDataException("Activation 领域引用不完整。");
                foreach (var domain in RequiredDomains)
                    if (!record.Snapshots.ContainsKey(domain)) throw new InvalidDataException($"{domain} 活动引用缺失。");
                // Recomputing the id detects a file whose snapshot references were changed without
                // updating ActivationId.
                if (record.ActivationId != ComputeActivationId(record.Snapshots)) throw new InvalidDataException("ActivationId 与快照引用哈希不一致。");
                foreach (var domain in ProviderDomains)
                {
                    // SingleOrDefault throws when more than one provider exists; like every other
                    // failure here, it is turned into a block reason by the catch below.
                    var provider = _providers.SingleOrDefault(x => x.Domain == domain) ?? throw new InvalidDataException($"缺少 {domain} 候选提供器。");
                    var candidate = provider.Capture();
                    var expected = record.Snapshots[domain];
                    // Only SnapshotId and ContentHash are compared, ordinally; a change in Version
                    // alone does not block the restore.
                    if (!(candidate.IsValid && StringComparer.Ordinal.Equals(expected.ContentHash, candidate.Snapshot.ContentHash)
                        && StringComparer.Ordinal.Equals(expected.SnapshotId, candidate.Snapshot.SnapshotId)))
                        throw new InvalidDataException($"{domain} 当前内容与活动快照不一致。");
                }
                _active = record; _blockReason = null;
            }
            catch (Exception ex) { _active = null; _blockReason = "活动配置恢复失败：" + ex.Message; }
        }
    }

    /// <summary>
    /// Appends every problem it finds instead of stopping at the first one, so a single result
    /// lists all defects.
    /// </summary>
    private static void ValidateRef(ConfigurationSnapshotRef snapshot, ConfigurationSnapshotDomain domain, List<string> errors)
    {
        if (snapshot.Domain != domain) errors.Add($"候选领域应为 {domain}，实际为 {snapshot.Domain}。");
        if (string.IsNullOrWhiteSpace(snapshot.SnapshotId)) errors.Add($"{domain} SnapshotId 为空。");
        if (string.IsNullOrWhiteSpace(snapshot.ContentHash)) errors.Add($"{domain} ContentHash 为空。");
        if (string.IsNullOrWhiteSpace(snapshot.Version)) errors.Add($"{domain} Version 为空。");
    }

    internal static Guid ComputeActivationId(IReadOnlyDictionary<ConfigurationSnapshotDomain, ConfigurationSnapshotRef> snapshots)
    {
        // Sorting by key makes the id independent of dictionary order; for example, two entries
        // produce a string like "A:s1:h1:v1|B:s2:h2:v2", where A and B are the domain names.
        var key = string.Join("|", snapshots.OrderBy(x => x.Key).Select(x => $"{x.Key}:{x.Value.SnapshotId}:{x.Value.ContentHash}:{x.Value.Version}"));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The first 16 of the 32 SHA-256 bytes form the Guid, so the same references always give
        // the same id across restarts.
        return new Guid(bytes.AsSpan(0, 16));
    }
}
