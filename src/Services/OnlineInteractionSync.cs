/*
 * Reads the OnlineInteraction section of the active machine definition once, during construction,
 * and validates it. It then writes each field as a system variable under
 * Equipment/OnlineInteraction/. Publish chooses and derives the values, and Upsert either
 * overwrites an existing variable or registers a new one. Readers of the variable editor therefore
 * see the values captured when this singleton was built.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// 联机交互参数同步服务。
/// 在构造时将联机交互参数发布为系统变量，供外部读取。
/// </summary>
[Singleton]
public sealed class OnlineInteractionSync
{
    private const string Owner = "Plugin.Platform.Equipment";
    private const string Prefix = "Equipment/OnlineInteraction/";

    private readonly IVariableEditor _variableEditor;
    private readonly ILogService? _logger;

    public OnlineInteractionSync(
        IActiveMachineDefinition active,
        IVariableEditor? variableEditor = null,
        ILogService? logger = null)
    {
        _variableEditor = variableEditor!;
        _logger = logger;

        // The definition is captured only here, and nothing else in this class publishes again.
        // Later changes to the active machine are not reflected by this class.
        var options = active.Capture().GetSection<OnlineInteractionOptions>("OnlineInteraction");
        options.Validate();
        Publish(options);
    }

    private void Publish(OnlineInteractionOptions options)
    {
        // When no variable editor is supplied, no variables are written at all. The options have
        // still been read and validated in the constructor.
        if (_variableEditor is null) return;

        Upsert("MaterialRequestMode", "要料信号模式",
            VarType.String, options.MaterialRequestMode);
        Upsert("FlowDirection", "物料流向",
            VarType.String, options.FlowDirection);
        Upsert("CompletionSignalPathCount", "完成信号路数",
            VarType.Int, options.CompletionSignalPathCount);
        Upsert("PulseWaitTimeoutMs", "脉冲等待超时ms",
            VarType.Int, options.PulseWaitTimeoutMs);
        // This derived flag is true when the mode matches MaterialRequestModes.Pulse ignoring
        // case, so a mode that differs only in letter case still counts as pulse.
        Upsert("IsPulseMode", "是否脉冲要料",
            VarType.Bool, string.Equals(options.MaterialRequestMode, MaterialRequestModes.Pulse, StringComparison.OrdinalIgnoreCase));

        _logger?.Debug("[OnlineInteraction] 已同步联机交互参数到系统变量");
    }

    private void Upsert(string segment, string displayName, VarType type, object value)
    {
        var path = Prefix + segment;
        // An existing variable keeps its definition and only has its value overwritten, tagged
        // with the Equipment write origin. Its display name and remarks are not updated.
        if (_variableEditor.Get(path).HasValue)
        {
            _variableEditor.Set(path, VariableValueConverter.ConvertValue(type, value), new WriteOrigin("Equipment"));
            return;
        }

        // On first publication the variable is registered as a read-write internal system variable
        // owned by this plugin, with the converted option value as its default.
        _variableEditor.Register(new VariableDef
        {
            Path = path,
            DisplayName = displayName,
            Type = type,
            DefaultValue = VariableValueConverter.ConvertValue(type, value),
            Kind = VariableKind.System,
            Owner = Owner,
            Access = VarAccess.ReadWrite,
            Source = VarSource.Internal,
            Remarks = "联机交互参数（自动同步）"
        });
    }
}
