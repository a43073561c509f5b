// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Flow.Abstractions.Metadata;

public enum FlowNodeGroup { Device }

public enum ParamKind { Auto, PointReference }

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class FlowNodeAttribute(string type, FlowNodeGroup group, string displayName) : Attribute
{
    public string Type { get; } = type;
    public FlowNodeGroup Group { get; } = group;
    public string DisplayName { get; } = displayName;
    public string? Icon { get; set; }
    public string? IconAsset { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamAttribute : Attribute
{
    public string? Label { get; set; }
    public ParamKind Kind { get; set; }
    public string? OptionsProvider { get; set; }
    public string? Group { get; set; }
    public int Order { get; set; }
    public bool Required { get; set; }
    public string? Description { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamRangeAttribute(double min, double max) : Attribute
{
    public double Min { get; } = min;
    public double Max { get; } = max;
    public double Step { get; set; }
    public string? Unit { get; set; }
}
