// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Motion.Events;

/// <summary>Reference to a point setup by name; empty when no setup is named.</summary>
public readonly record struct SetupRef(string? Name)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Name);
    public override string ToString() => Name ?? "";
}

/// <summary>Published when a point set (setup) has been applied to the machine.</summary>
public sealed class PointSetAppliedEvent(SetupRef sourceSetup)
{
    public SetupRef SourceSetup { get; } = sourceSetup;
}
