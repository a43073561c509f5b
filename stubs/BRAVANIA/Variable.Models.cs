// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using System.Globalization;

namespace BRAVANIA.Variable.Models;

public readonly record struct VariableValue(object? Value);

public enum VarType { String, Int, Bool, Double }

public enum VarAccess { ReadWrite }

public enum VariableKind { System }

public enum VarSource { Internal }

public sealed record WriteOrigin(string Source);

public sealed class VariableDef
{
    public string Path { get; init; } = "";
    public string? DisplayName { get; init; }
    public VarType Type { get; init; }
    public object? DefaultValue { get; init; }
    public VariableKind Kind { get; init; }
    public string? Owner { get; init; }
    public VarAccess Access { get; init; }
    public VarSource Source { get; init; }
    public string? Remarks { get; init; }
}

public static class VariableValueConverter
{
    /// <summary>Converts a value to the CLR type of a variable type (null stays null).</summary>
    public static object? ConvertValue(VarType type, object? value) => value is null ? null : type switch
    {
        VarType.String => Convert.ToString(value, CultureInfo.InvariantCulture),
        VarType.Int => Convert.ToInt32(value, CultureInfo.InvariantCulture),
        VarType.Bool => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
        VarType.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
        _ => value
    };
}
