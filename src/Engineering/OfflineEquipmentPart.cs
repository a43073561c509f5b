/*
 * Immutable records describing offline equipment parts with their resource keys and port bindings,
 * plus monitor rules pairing point keys and a trigger state with a safety decision.
 */
using BRAVANIA.Core.Models;

namespace Plugin.Platform.Equipment.Engineering;

/// <summary>
/// Record equality compares the list members by reference, so two parts with the same key contents
/// but separate list instances are unequal.
/// </summary>
public sealed record OfflineEquipmentPart(
    string StationKey,
    string? StationName,
    string ModuleKey,
    string? ModuleName,
    string PartType,
    string PartId,
    string? PartName,
    IReadOnlyList<string> DiKeys,
    IReadOnlyList<string> DoKeys,
    IReadOnlyList<string> AiKeys,
    IReadOnlyList<string> AoKeys,
    IReadOnlyList<string> AxisKeys,
    IReadOnlyList<string> TcpKeys,
    IReadOnlyList<OfflinePartPortBinding> PortBindings);

public sealed record OfflinePartPortBinding(
    string Port,
    string Category,
    string ResourceKey);

/// <summary>
/// AlarmLevel is nullable, so a rule can carry a decision without an alarm level.
/// </summary>
public sealed record OfflineMonitorRule(
    bool Enabled,
    string Id,
    string Name,
    string? Enforcement,
    SafetyConditionMatchMode MatchMode,
    IReadOnlyList<string> PointKeys,
    bool TriggerState,
    SafetyDecision Decision,
    BRAVANIA.Core.Enums.AlarmLevel? AlarmLevel);
