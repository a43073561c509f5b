/*
 * Holds the online-interaction settings tagged with the "OnlineInteraction" config path, giving
 * each setting a display name, group, order and default. The mode and direction settings are
 * strings limited to the constants in the two static classes below. Validate rechecks every value
 * against those lists and against the same bounds the Range attributes declare.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using BRAVANIA.Core.Cfg;
using BRAVANIA.Plugin.SDK.Settings;

namespace Plugin.Platform.Equipment.Services;

[CfgPath("OnlineInteraction")]
public sealed class OnlineInteractionOptions
{
    [Display(Name = "要料信号模式", GroupName = "要料", Order = 10)]
    [SettingsOptions(MaterialRequestModes.Level, MaterialRequestModes.Pulse)]
    public string MaterialRequestMode { get; set; } = MaterialRequestModes.Level;

    [Display(Name = "物料流向", GroupName = "流向", Order = 20)]
    [SettingsOptions(FlowDirections.Forward, FlowDirections.Reverse, FlowDirections.Bidirectional)]
    public string FlowDirection { get; set; } = FlowDirections.Forward;

    [Display(Name = "完成信号路数", GroupName = "完成信号", Order = 30)]
    [Range(1, 2)]
    public int CompletionSignalPathCount { get; set; } = 1;

    [Display(Name = "脉冲等待超时(ms)", GroupName = "要料", Order = 11)]
    [Range(100, 60000)]
    public int PulseWaitTimeoutMs { get; set; } = 3000;

    /// <summary>
    /// Throws a single InvalidDataException without naming which value failed. String matching is
    /// case-sensitive, so "level" is rejected where "Level" passes.
    /// </summary>
    public void Validate()
    {
        if (!MaterialRequestModes.All.Contains(MaterialRequestMode)
            || !FlowDirections.All.Contains(FlowDirection)
            || CompletionSignalPathCount is < 1 or > 2
            || PulseWaitTimeoutMs is < 100 or > 60000)
            throw new InvalidDataException("联机交互参数无效，请检查信号模式、流向、路数和等待超时。");
    }
}

public static class MaterialRequestModes
{
    public const string Level = "Level";
    public const string Pulse = "Pulse";
    /// <summary>
    /// Validate checks against this list, so a new constant must be added here as well.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Level, Pulse];
}

public static class FlowDirections
{
    public const string Forward = "Forward";
    public const string Reverse = "Reverse";
    public const string Bidirectional = "Bidirectional";
    /// <summary>
    /// Same rule as above: a direction left out of this list fails Validate.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Forward, Reverse, Bidirectional];
}
