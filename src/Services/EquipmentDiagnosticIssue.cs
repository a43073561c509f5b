namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// One finding of the equipment editor's validation, shown as a row of the issue list.
/// </summary>
public sealed record EquipmentDiagnosticIssue(IssueSeverity Severity, string Path, string Message);
