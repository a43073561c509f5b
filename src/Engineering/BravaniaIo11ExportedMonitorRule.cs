/*
 * Immutable record holding one monitor rule: watched point keys, trigger state, match mode,
 * enforcement, decision and alarm level.
 */
using System.Collections.Generic;

namespace Plugin.Platform.Equipment.Engineering;

internal sealed record BravaniaIo11ExportedMonitorRule(
    bool Enabled,
    string Id,
    string Name,
    string Enforcement,
    string MatchMode,
    IReadOnlyList<string> PointKeys,
    bool TriggerState,
    string Decision,
    string AlarmLevel);
