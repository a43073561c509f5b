// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Core.Enums;

namespace BRAVANIA.Core.Models;

public sealed record AlarmMessage(string AlarmId, string Text, object? Arguments);

public sealed record AlarmSource(string Plugin, string Category, string Name);

public sealed class AlarmOperationContext
{
    public string? Reason { get; init; }
}

public sealed class AlarmRaiseRequest
{
    public required string AlarmId { get; init; }
    public string? Category { get; init; }
    public AlarmLevel Level { get; init; }
    public AlarmSource? Source { get; init; }
    public AlarmMessage? Message { get; init; }
    public IReadOnlyDictionary<string, object?>? Payload { get; init; }
}

/// <summary>A command target whose writes are judged by the subscribed safety checks first.</summary>
public interface ICommandSafetyCheckTarget
{
    event Func<SafetyContext, SafetyCheckResult> SafetyCheck;
}

public enum IoType { Output }

public enum SafetyDecision { Allow, Block, Pause, Stop, Fault, EmergencyStop }

public enum SafetyConditionMatchMode { All, Any }

public enum SafetyOperationKind { WriteDo }

public enum SafetySubjectType { Io }

public sealed class SafetyCheckResult
{
    public SafetyDecision Decision { get; init; }
    public string? Message { get; init; }
    public object? CurrentValue { get; init; }
    public string? ViolatedRuleId { get; init; }
    public DateTime? ViolationTime { get; init; }
    public IReadOnlyDictionary<string, object?>? Payload { get; init; }
    public bool IsAllowed => Decision == SafetyDecision.Allow;

    public static SafetyCheckResult Blocked(string message, string ruleId, string? currentValue)
        => new() { Decision = SafetyDecision.Block, Message = message, ViolatedRuleId = ruleId, CurrentValue = currentValue, ViolationTime = DateTime.Now };

    public static SafetyCheckResult Blocked(string message, string ruleId, IReadOnlyDictionary<string, object?>? payload)
        => new() { Decision = SafetyDecision.Block, Message = message, ViolatedRuleId = ruleId, Payload = payload, ViolationTime = DateTime.Now };
}

/// <summary>What a safety check judges: the source, channel and requested value of a command.</summary>
public sealed class SafetyContext
{
    public string Source { get; set; } = "";
    public int Index { get; set; }
    public IoType IoType { get; set; }
    public bool Value { get; set; }
    public string? HardwarePath { get; set; }
    public SafetySubjectType SubjectType { get; set; }
    public SafetyOperationKind OperationKind { get; set; }
    public string? OperationDescription { get; set; }

    public static SafetyContext ForIo(string source, int index, IoType ioType, bool value)
        => new() { Source = source, Index = index, IoType = ioType, Value = value, SubjectType = SafetySubjectType.Io };
}

public sealed class SafetyViolationException(string message, SafetyCheckResult result) : Exception(message)
{
    public SafetyCheckResult Result { get; } = result;
}
