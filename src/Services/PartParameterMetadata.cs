/*
 * Discovers by reflection the configurable parameters of a part type and writes text values into
 * those properties. A parameter is a public instance property with a DefaultValueAttribute, some
 * setter and a supported scalar or enum type. Definitions are built once per type, cached, and
 * ordered by group, order and display name. Apply and TryNormalize both go through TryConvert,
 * which trims, parses with invariant culture and checks any RangeAttribute. Format turns values
 * back into canonical text.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BRAVANIA.Equipment.Parts;

namespace Plugin.Platform.Equipment.Services;

internal static class PartParameterMetadata
{
    /// <summary>
    /// The cache is keyed by part type. Under concurrent first calls GetOrAdd may run Discover more
    /// than once for the same type, but only one result is stored.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PartParameterDefinition[]> Cache = new();

    public static IReadOnlyList<PartParameterDefinition> GetDefinitions(Type partType) =>
        Cache.GetOrAdd(partType, Discover);

    public static void Apply(
        PartBase part,
        IReadOnlyDictionary<string, string> values,
        Action<PartParameterDefinition, string> reportInvalid)
    {
        foreach (var definition in GetDefinitions(part.GetType()))
        {
            // A key absent from values falls back to the canonical default text. Every discovered
            // parameter is therefore converted on each call, not only the supplied ones.
            var text = values.TryGetValue(definition.Key, out var value) ? value : definition.DefaultText;
            if (!TryConvert(definition, text, out var converted, out var error))
            {
                // An invalid value is reported and that property is left unchanged, while the
                // remaining parameters are still applied.
                reportInvalid(definition, error);
                continue;
            }
            definition.Property.SetValue(part, converted);
        }
    }

    public static bool TryNormalize(PartParameterDefinition definition, string text, out string normalized, out string error)
    {
        if (TryConvert(definition, text, out var value, out error))
        {
            normalized = Format(value);
            return true;
        }
        // On failure the caller gets back the trimmed input, or an empty string for null, rather
        // than a canonical form.
        normalized = text?.Trim() ?? string.Empty;
        return false;
    }

    /// <summary>
    /// GetSetMethod(nonPublic: true) also admits private or internal setters, so only properties
    /// with no setter at all are excluded.
    /// </summary>
    private static PartParameterDefinition[] Discover(Type partType) =>
        partType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(property => (property, defaultAttribute: property.GetCustomAttribute<DefaultValueAttribute>()))
            .Where(item => item.defaultAttribute is not null && item.property.GetSetMethod(nonPublic: true) is not null && IsSupported(item.property.PropertyType))
            .Select(item => CreateDefinition(item.property, item.defaultAttribute!))
            .OrderBy(definition => definition.GroupName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(definition => definition.Order)
            .ThenBy(definition => definition.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    private static PartParameterDefinition CreateDefinition(PropertyInfo property, DefaultValueAttribute defaultAttribute)
    {
        var display = property.GetCustomAttribute<DisplayAttribute>();
        var range = property.GetCustomAttribute<RangeAttribute>();
        var reference = property.GetCustomAttribute<PartReferenceAttribute>();
        var unit = string.Empty;
        // The display short name is used as a unit only for plain values; part references get an
        // empty unit.
        if (reference is null)
        {
            unit = display?.GetShortName() ?? string.Empty;
        }
        var definition = new PartParameterDefinition(
            property,
            property.Name,
            display?.GetName() ?? property.Name,
            display?.GetDescription() ?? string.Empty,
            display?.GetGroupName() ?? string.Empty,
            display?.GetOrder() ?? 0,
            unit,
            defaultAttribute.Value!,
            string.Empty,
            range,
            reference);

        // The attribute default is round-tripped through Format and TryConvert so that it takes
        // the property's real type and passes the range check. For example, [DefaultValue(5)] on a
        // long property becomes 5L with DefaultText "5". A bad default throws here, and the
        // exception surfaces from GetDefinitions for that part type.
        if (!TryConvert(definition, Format(defaultAttribute.Value), out var defaultValue, out var error))
        {
            throw new InvalidOperationException($"部件参数 {property.DeclaringType?.FullName}.{property.Name} 的默认值无效：{error}");
        }
        return definition with { DefaultValue = defaultValue!, DefaultText = Format(defaultValue) };
    }

    private static bool TryConvert(
        PartParameterDefinition definition,
        string text,
        out object? value,
        out string error)
    {
        var type = Nullable.GetUnderlyingType(definition.Property.PropertyType) ?? definition.Property.PropertyType;
        var source = text?.Trim() ?? string.Empty;

        try
        {
            if (type == typeof(string))
            {
                value = source;
            }
            else if (type == typeof(bool))
            {
                // bool.TryParse accepts true or false in any letter case; 1 and 0 are also
                // accepted, and anything else fails.
                if (bool.TryParse(source, out var parsed))
                {
                    value = parsed;
                }
                else if (source is "1" or "0")
                {
                    value = source == "1";
                }
                else
                {
                    value = null;
                    error = "请输入 true/false 或 1/0";
                    return false;
                }
            }
            else if (type.IsEnum)
            {
                if (!Enum.TryParse(type, source, ignoreCase: true, out value))
                {
                    error = "可选值：" + string.Join(" / ", Enum.GetNames(type));
                    return false;
                }
            }
            else
            {
                // Numbers parse with invariant culture, so "1.5" is valid for a double in every
                // locale. For an int, "1.5" or an empty string throws, and so does "300" for a
                // byte; each is caught below and reported as invalid.
                value = Convert.ChangeType(source, type, CultureInfo.InvariantCulture);
            }
        }
        catch (Exception)
        {
            value = null;
            error = "请输入有效的 " + GetTypeName(type);
            return false;
        }

        // The range is checked only after a successful conversion. For example, Range(0, 100) with
        // input " 150 " trims to 150, converts, and then fails with 范围 0–100.
        if (definition.Range?.IsValid(value) == false)
        {
            error = $"范围 {definition.Range.Minimum}–{definition.Range.Maximum}";
            return false;
        }
        error = string.Empty;
        return true;
    }

    private static bool IsSupported(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(string) || type == typeof(bool) || type == typeof(byte) || type == typeof(short)
            || type == typeof(int) || type == typeof(long) || type == typeof(float)
            || type == typeof(double) || type == typeof(decimal) || type.IsEnum;
    }

    private static string GetTypeName(Type type)
    {
        // Maps the CLR type name to a friendly word for error messages; any other type shows its
        // own name.
        return type.Name switch
        {
            "Int32" or "Int64" or "Int16" or "Byte" => "整数",
            "Single" or "Double" or "Decimal" => "数字",
            "Boolean" => "布尔值",
            _ => type.Name
        };
    }

    /// <summary>
    /// Canonical text writes booleans as lower-case true or false, where bool.ToString would give
    /// True. Formattable values use invariant culture, so 0.5 stays "0.5" in any locale, and null
    /// becomes empty.
    /// </summary>
    private static string Format(object? value) =>
        value is bool boolean ? (boolean ? "true" : "false") :
        value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) :
        value?.ToString() ?? string.Empty;
}

/// <summary>
/// CreateDefinition first fills DefaultValue with the raw attribute value and leaves DefaultText
/// empty. It then replaces both with the converted default and its canonical text.
/// </summary>
internal sealed record PartParameterDefinition(
    PropertyInfo Property,
    string Key,
    string DisplayName,
    string Description,
    string GroupName,
    int Order,
    string Unit,
    object DefaultValue,
    string DefaultText,
    RangeAttribute? Range,
    PartReferenceAttribute? Reference);
