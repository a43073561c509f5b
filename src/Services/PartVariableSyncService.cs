/*
 * Mirrors each part's parameter values into system variables. Refresh walks all parts of the
 * current tree, reads each parameter property found by the metadata, maps its CLR type to a
 * variable type and converts the value. It then sets the existing variable, or registers a new one
 * with that value as default.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// 部件参数同步服务：将每个部件的参数值发布为系统变量。
/// </summary>
[Singleton]
public sealed class PartVariableSyncService
{
    private const string Owner = "Plugin.Platform.Equipment";
    private const string Prefix = "Equipment/Parts/";

    private readonly IDevicePartTree _partTree;
    private readonly IVariableEditor? _variableEditor;
    private readonly ILogService? _logger;

    public PartVariableSyncService(IDevicePartTree partTree, IVariableEditor? variableEditor = null, ILogService? logger = null)
    {
        _partTree = partTree ?? throw new ArgumentNullException(nameof(partTree));
        _variableEditor = variableEditor;
        _logger = logger;
    }

    /// <summary>
    /// Publishes under Equipment/Parts/{part path}/{parameter}; an existing variable is updated,
    /// a new one registered, as OnlineInteractionSync does.
    /// </summary>
    public void Refresh()
    {
        // Without a variable editor, or before the part tree has been built, nothing is published.
        if (_variableEditor is null || _partTree.Tree is null) return;
        var count = 0;
        foreach (var part in _partTree.Tree.All())
        {
            foreach (var definition in PartParameterMetadata.GetDefinitions(part.GetType()))
            {
                // A part path "S1/Cyl" with a parameter key "Stroke" gives
                // "Equipment/Parts/S1/Cyl/Stroke".
                var path = $"{Prefix}{part.Path}/{definition.Key}";
                var type = ToVarType(definition.Property.PropertyType);
                var value = VariableValueConverter.ConvertValue(type, definition.Property.GetValue(part));
                if (_variableEditor.Get(path).HasValue)
                {
                    _variableEditor.Set(path, value, new WriteOrigin("Equipment"));
                }
                else
                {
                    _variableEditor.Register(new VariableDef
                    {
                        Path = path,
                        DisplayName = $"{part.DisplayName} {definition.DisplayName}",
                        Type = type,
                        DefaultValue = value,
                        Kind = VariableKind.System,
                        Owner = Owner,
                        Access = VarAccess.ReadWrite,
                        Source = VarSource.Internal,
                        Remarks = "部件参数（自动同步）"
                    });
                }
                // Counts updates and new registrations alike.
                count++;
            }
        }
        _logger?.Debug($"[Parts] 已同步 {count} 个部件参数到系统变量");
    }

    private static VarType ToVarType(Type type)
    {
        // Nullable types are unwrapped first, so int? maps like int.
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(bool)) return VarType.Bool;
        if (type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long)) return VarType.Int;
        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return VarType.Double;
        // Every other type, including unsigned integers and enums, is published as a string.
        return VarType.String;
    }
}
