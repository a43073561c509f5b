using BRAVANIA.Core.Hardware;
using BRAVANIA.Core.Models;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// 仿真端点注册表（<c>ivk:Sim:ValveSim</c> ⇄ SimDigitalOutput/Sim IO）。
/// 配置数据直接写 ivk URI 即可被平台按键解析，无需在 appsettings 预定义 Sim 卡。
/// </summary>
[Singleton]
public sealed class SimEndpointRegistry
{
    /// <summary>仿真阀键。</summary>
    public const string ValveSim = "ValveSim";

    /// <summary>
    /// Matches only "ValveSim", ignoring case and surrounding whitespace, and keeps the trimmed key
    /// as the endpoint key. Returns false with a null endpoint for any other key or for an
    /// unsupported kind.
    /// </summary>
    public bool TryCreate(HardwareResourceKeyKind kind, string key, out object? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(key)) return false;
        if (!string.Equals(key.Trim(), ValveSim, StringComparison.OrdinalIgnoreCase)) return false;

        endpoint = kind switch
        {
            HardwareResourceKeyKind.DigitalOutput => new SimDigitalOutput(key.Trim()),
            HardwareResourceKeyKind.DigitalInput => new SimDigitalInput(key.Trim()),
            HardwareResourceKeyKind.AnalogInput => new SimAnalogInput(key.Trim()),
            _ => null
        };
        return endpoint != null;
    }
}

/// <summary>仿真数字输出：写入前依次执行已注册的安全检查。</summary>
internal sealed class SimDigitalOutput : IDigitalOutput, ICommandSafetyCheckTarget
{
    /// <summary>
    /// Serialises subscription changes against sealing, so a registration in progress either
    /// finishes before the freeze or is rejected.
    /// </summary>
    private readonly object _safetyGate = new();
    private Func<SafetyContext, SafetyCheckResult>? _subscriptions;
    /// <summary>
    /// Snapshot that Set reads without locking. It is replaced as a whole on every add or remove
    /// rather than changed in place.
    /// </summary>
    private Delegate[] _safetyChecks = Array.Empty<Delegate>();
    /// <summary>
    /// Changes from 0 to 1 once, on the first Set, and is never reset.
    /// </summary>
    private int _safetyChecksSealed;

    public SimDigitalOutput(string simKey)
    {
        Key = simKey;
        Name = "sim:" + simKey;
    }

    public string Key { get; }
    public string Name { get; }
    public int CardId => 0;
    public int LocalIndex => 0;

    private bool _state;
    public bool Read() => _state;

    public bool Set(bool value)
    {
        // Freezes registration before the checks are read, so the list of checks cannot change
        // from one write to the next.
        SealSafetyChecks();
        var context = SafetyContext.ForIo("Sim", LocalIndex, IoType.Output, value);
        context.HardwarePath = Key;
        context.SubjectType = SafetySubjectType.Io;
        context.OperationKind = SafetyOperationKind.WriteDo;
        context.OperationDescription = "Command.WriteDo";

        var checks = Volatile.Read(ref _safetyChecks);
        // Checks run in subscription order, and the first refusal stops the write, leaving _state
        // unchanged.
        for (var i = 0; i < checks.Length; i++)
        {
            var check = (Func<SafetyContext, SafetyCheckResult>)checks[i];
            // One-based id used in messages, e.g. "ValveSim.SafetyCheck[2]" for the second check
            // on that key.
            var checkId = $"{Key}.SafetyCheck[{i + 1}]";
            SafetyCheckResult result;
            try
            {
                // A null verdict counts as a refusal, so a check can never allow a write by
                // returning nothing.
                result = check(context) ?? SafetyCheckResult.Blocked("安全检查未返回裁决。", checkId, (string?)null);
            }
            catch (Exception ex)
            {
                result = SafetyCheckResult.Blocked("安全检查 " + checkId + " 执行失败：" + ex.Message, checkId, (string?)null);
            }

            if (!result.IsAllowed)
            {
                // Fills a missing rule id with the check's positional id so the exception always
                // names the check that refused.
                if (string.IsNullOrWhiteSpace(result.ViolatedRuleId))
                {
                    result = new SafetyCheckResult
                    {
                        Decision = result.Decision,
                        Message = result.Message,
                        CurrentValue = result.CurrentValue,
                        ViolatedRuleId = checkId,
                        ViolationTime = result.ViolationTime,
                        Payload = result.Payload
                    };
                }
                throw new SafetyViolationException(result.Message ?? "安全检查 " + checkId + " 拒绝仿真输出。", result);
            }
        }

        _state = value;
        return true;
    }

    public event Func<SafetyContext, SafetyCheckResult> SafetyCheck
    {
        add
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (_safetyGate)
            {
                EnsureRegistrationOpen();
                _subscriptions += value;
                // Rebuilds the snapshot array so a Set already looping over the previous array is
                // unaffected.
                Volatile.Write(ref _safetyChecks, _subscriptions.GetInvocationList());
            }
        }
        remove
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (_safetyGate)
            {
                EnsureRegistrationOpen();
                _subscriptions -= value;
                Volatile.Write(ref _safetyChecks, _subscriptions?.GetInvocationList() ?? Array.Empty<Delegate>());
            }
        }
    }

    private void EnsureRegistrationOpen()
    {
        if (_safetyChecksSealed != 0)
            throw new InvalidOperationException("安全检查集合已在首次命令裁决时冻结，不能再增删检查。");
    }

    public Task<bool> SetAsync(bool value, CancellationToken cancellationToken = default)
        => Task.FromResult(Set(value));

    private void SealSafetyChecks()
    {
        // Skips the lock once the output has been sealed.
        if (Volatile.Read(ref _safetyChecksSealed) != 0) return;
        lock (_safetyGate)
        {
            Volatile.Write(ref _safetyChecksSealed, 1);
        }
    }
}

/// <summary>仿真数字输入：值由 Preset 预设。</summary>
internal sealed class SimDigitalInput : IDigitalInput
{
    public SimDigitalInput(string simKey)
    {
        Key = simKey;
        Name = "sim:" + simKey;
    }

    public string Key { get; }
    public string Name { get; }
    public int CardId => 0;
    public int LocalIndex => 0;

    private volatile bool _state;
    public void Preset(bool value) => _state = value;
    public bool Read() => _state;

    public async Task<bool> WaitAsync(bool expectedValue, int timeoutMs, CancellationToken cancellationToken = default)
    {
        // A negative timeout counts as zero, so the state is compared once and the method returns
        // without waiting.
        var deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        while (Read() != expectedValue)
        {
            if (Environment.TickCount64 >= deadline) return false;
            // Polls every 10 ms; cancelling the token makes Task.Delay throw instead of returning
            // false.
            await Task.Delay(10, cancellationToken).ConfigureAwait(false);
        }
        return true;
    }
}

/// <summary>仿真模拟输入：值由批量节点语句预设。</summary>
internal sealed class SimAnalogInput : IAnalogInput
{
    public SimAnalogInput(string simKey)
    {
        Key = simKey;
        Name = "sim:" + simKey;
    }

    public string Key { get; }
    public string Name { get; }
    public int CardId => 0;
    public int LocalIndex => 0;

    private double _value;
    public void Preset(double value) => _value = value;
    public double Read() => _value;
}
