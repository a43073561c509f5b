/*
 * Mirrors the outcome of a reset flow run into one fixed alarm: a successful run clears it, and a
 * failed run raises it at error level with a formatted message and a recommended action in its
 * payload. With no alarm system nothing happens, and failures inside the alarm calls are only
 * logged, never rethrown.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Models;
using BRAVANIA.Plugin.SDK;

namespace Plugin.Platform.Equipment.Services;

internal static class StateFlowResetAlarm
{
	public const string AlarmId = "STATEFLOW.RESET.FAILED";
	public const string Category = "Production";
	public const string RecommendedActionKey = "RecommendedAction";

	public static void Publish(IAlarmSystem? alarms, ILogService? logger, StateFlowRunResult result)
	{
		ArgumentNullException.ThrowIfNull(result);
		if (alarms is null) return;
		try
		{
			if (result.Success)
			{
				alarms.Clear(AlarmId, new AlarmOperationContext { Reason = "ResetSucceeded" });
				return;
			}
			alarms.Raise(new AlarmRaiseRequest
			{
				AlarmId = AlarmId,
				Category = Category,
				Level = AlarmLevel.Error,
				Source = new AlarmSource("Plugin.Platform.Equipment", Category, "Reset"),
				Message = new AlarmMessage(AlarmId, FormatMessage(result), null),
				Payload = new Dictionary<string, object?> { [RecommendedActionKey] = "Notify" }
			});
		}
		catch (Exception ex)
		{
			logger?.Error("复位结果未能写入活动报警。", ex);
		}
	}

	private static string FormatMessage(StateFlowRunResult result)
	{
		var message = result.Error ?? result.Message;
		if (string.IsNullOrWhiteSpace(message)) return "复位失败。";
		// Error is preferred over Message. Text that already starts with the prefix is kept, so
		// "超时" becomes "复位失败：超时", while "复位失败：超时" stays unchanged.
		return message.StartsWith("复位失败", StringComparison.Ordinal) ? message : "复位失败：" + message;
	}
}
