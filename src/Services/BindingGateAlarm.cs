/*
 * Turns a binding validation report into a raise or a clear on one fixed alarm id, so a later
 * passing check removes the alarm an earlier failure raised. Without an alarm system it does
 * nothing, and any exception inside is only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Parts;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// 一个绑定校验闸门的活动报警。
/// 装载阶段校验失败时发布报警，首条错误写入报警消息，payload 带 RecommendedAction；
/// 校验通过时清除该报警。
/// </summary>
internal static class BindingGateAlarm
{
    /// <summary>
    /// Raise and Clear both use this id, so changing it for one but not the other would leave
    /// failure alarms uncleared.
    /// </summary>
    public const string AlarmId = "EQUIPMENT.BINDING.FAILED";
    public const string Category = "Equipment";

    public static void Publish(IAlarmSystem? alarms, ILogService? logger, BindingValidationReport? report)
    {
        if (alarms == null) return;
        try
        {
            // A null report counts as passing, so it clears the alarm instead of raising it.
            if (report == null || !report.HasErrors)
            {
                alarms.Clear(AlarmId, new AlarmOperationContext { Reason = "BindingPassed" });
                return;
            }
            // Issues that are not errors are skipped. If HasErrors is true but no issue has Error
            // severity, firstError is null and the code, path and text in the message come out
            // empty.
            var firstError = report.Issues.FirstOrDefault(i => i.Severity == BindingValidationSeverity.Error);
            alarms.Raise(new AlarmRaiseRequest
            {
                AlarmId = AlarmId,
                Category = Category,
                Level = AlarmLevel.Critical,
                Source = new AlarmSource("Plugin.Platform.Equipment", Category, "Binding"),
                Message = new AlarmMessage(AlarmId,
                    $"设备装配未通过，禁止复位与生产：{report.Summary()}；首条 [{firstError?.Code}] {firstError?.Path}：{firstError?.Message}。", null),
                Payload = new Dictionary<string, object> { ["RecommendedAction"] = "Notify" }
            });
        }
        catch (Exception ex)
        {
            // Exceptions from building the message, Raise or Clear stop here, so the caller never
            // sees them. With no logger they are dropped without any record.
            logger?.Error("部件绑定校验结果未能写入活动报警。", ex);
        }
    }
}
