/*
 * Writes the active machine definition to a workbook file. Each monitor rule becomes an exported
 * row with its enum values as text and a missing enforcement or alarm level as an empty string.
 * Motion, equipment and communication sections and the rows then go to the workbook writer; a
 * definition without an equipment section throws before anything is saved.
 */
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK.Registration;
using Plugin.Platform.Equipment.Engineering;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// Exports the active machine definition's IO resources, equipment structure and safety monitor
/// rules as a BRAVANIA-IO-1.1 workbook.
/// </summary>
[Singleton<IOfflineEngineeringExportService>]
internal sealed class OfflineEngineeringExportService : IOfflineEngineeringExportService
{
    private readonly IActiveMachineDefinition _definition;

    public OfflineEngineeringExportService(IActiveMachineDefinition definition)
        => _definition = definition ?? throw new ArgumentNullException(nameof(definition));

    public void Export(string filePath)
    {
        // One capture feeds every section, so all of them come from the same definition.
        var definition = _definition.Capture();
        var rules = definition.MonitorRules
            .Select(rule => new BravaniaIo11ExportedMonitorRule(
                rule.Enabled,
                rule.RuleId,
                rule.Name,
                rule.Enforcement ?? string.Empty,
                rule.MatchMode.ToString(),
                rule.PointKeys,
                rule.TriggerState,
                rule.Decision.ToString(),
                rule.AlarmLevel?.ToString() ?? string.Empty))
            .ToList();
        BravaniaIo11WorkbookWriter.Save(
            filePath,
            definition.Motion,
            definition.Equipment ?? throw new InvalidOperationException("活动机型定义缺少 Equipment 配置。"),
            definition.Communication,
            rules);
    }
}
