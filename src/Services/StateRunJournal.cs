/*
 * Keeps the single current state-flow run record in memory and mirrors each change into one JSON
 * file under the state storage path. On construction it loads that file, and if the stored run was
 * still Draft, Queued or Running it rewrites the run as Faulted so an interrupted run is never
 * replayed automatically. Update swaps the in-memory record under a lock, writes it and raises
 * Changed, and Current reads take the same lock.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// 设备状态流程运行记录仓库，协调设备内部文件持久化。
/// </summary>
[Singleton]
public sealed class StateRunJournal
{
    private const string StateFolder = "equipment";
    private const string StateFileName = "state-flow-run.json";

    private readonly ILogService _logger;
    private readonly IJsonStore _jsonStore;
    private readonly string _stateFilePath;
    /// <summary>
    /// Guards only _current; writing the file and raising Changed happen after the lock is
    /// released.
    /// </summary>
    private readonly object _gate = new();
    private StateFlowRunRecord? _current;

    /// <summary>
    /// 当前内存中的记录。
    /// </summary>
    public StateFlowRunRecord? Current { get { lock (_gate) return _current; } }

    /// <summary>
    /// 是否曾检测到不可校验的旧状态文件。
    /// </summary>
    public bool RecordUnreadable { get; private set; }

    /// <summary>
    /// 记录发生变化。
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// 创建记录仓库。
    /// </summary>
    public StateRunJournal(IStoragePathService storagePathService, ILogService logger, IJsonStore jsonStore)
    {
        ArgumentNullException.ThrowIfNull(storagePathService);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _jsonStore = jsonStore ?? throw new ArgumentNullException(nameof(jsonStore));
        _stateFilePath = storagePathService.GetStatePath(StateFolder, StateFileName);
        _current = Load();
        // Records with any other status load unchanged.
        if (_current?.Status is StateFlowRunStatus.Draft or StateFlowRunStatus.Queued or StateFlowRunStatus.Running)
        {
            // The with expression keeps every other field of the loaded record and only sets the
            // status, the end time (now) and the reason.
            _current = _current with { Status = StateFlowRunStatus.Faulted, EndedAtUtc = DateTime.UtcNow, Reason = "进程重启时无法证明物理运行终态，禁止自动重放。" };
            Persist(_current);
        }
    }

    /// <summary>
    /// 更新并写入记录。
    /// </summary>
    public void Update(StateFlowRunRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate) _current = record;
        Persist(record);
        // Handlers run synchronously on the calling thread after the file write has returned.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 标记损坏记录已被操作员确认。
    /// </summary>
    public void MarkRecovered() => RecordUnreadable = false;

    /// <summary>
    /// 读取可校验记录。
    /// </summary>
    private StateFlowRunRecord? Load()
    {
        // A missing file counts as a fresh start: the record is null and RecordUnreadable stays
        // false.
        if (!File.Exists(_stateFilePath)) return null;
        var loaded = _jsonStore.ReadOrDefault<StateFlowRunRecord>(_stateFilePath);
        if (loaded is not null) return loaded;
        // The file exists but cannot be read back as a record, so it is flagged as unreadable
        // until MarkRecovered is called, and Current starts as null.
        RecordUnreadable = true;
        _logger.Error("状态流程运行记录损坏，禁止自动推断运行终态。");
        return null;
    }

    /// <summary>
    /// 使用覆盖式原子写入持久化记录。单记录无需 Append 日志格式。
    /// </summary>
    private void Persist(StateFlowRunRecord record) => _jsonStore.WriteAtomic(_stateFilePath, record);
}
