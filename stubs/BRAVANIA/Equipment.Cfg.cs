// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using System.Text.Json;
using BRAVANIA.Core.Hardware;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.States;
using BRAVANIA.Plugin.SDK.Behavior;

namespace BRAVANIA.Equipment.Cfg;

/// <summary>Equipment section of the machine definition: stations, modules and their part declarations.</summary>
public sealed class EquipmentOptions
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<StationOptions> Stations { get; set; } = [];

    /// <summary>Every declared part with its dotted path: a module root part is its Id, a child is "Parent.Child".</summary>
    public IEnumerable<(string Path, PartDecl Part)> EnumerateParts()
    {
        foreach (var station in Stations ?? [])
            foreach (var module in station.Modules ?? [])
                foreach (var part in module.Parts ?? [])
                    foreach (var item in Walk(part.Id.Trim(), part))
                        yield return item;

        static IEnumerable<(string, PartDecl)> Walk(string path, PartDecl part)
        {
            yield return (path, part);
            foreach (var child in part.Parts ?? [])
                foreach (var item in Walk(path + "." + child.Id.Trim(), child))
                    yield return item;
        }
    }

    /// <summary>The part declared at <paramref name="path"/> (case-insensitive); InvalidOperationException when there is none.</summary>
    public PartDecl GetRequiredPart(string path)
    {
        foreach (var (partPath, part) in EnumerateParts())
            if (string.Equals(partPath, path?.Trim(), StringComparison.OrdinalIgnoreCase))
                return part;
        throw new InvalidOperationException($"部件 {path} 不存在。");
    }
}

public sealed class StationOptions
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<ModuleOptions> Modules { get; set; } = [];
}

public sealed class ModuleOptions
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<PartDecl> Parts { get; set; } = [];
    public List<HardwareResourceRef> HardwareResources { get; set; } = [];
    public Dictionary<string, JsonElement> Parameters { get; set; } = [];
}

public sealed class PartDecl
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public Dictionary<string, string> Params { get; set; } = [];
    public List<PartPortConfiguration> Ports { get; set; } = [];
    public List<PartDecl> Parts { get; set; } = [];
}

public sealed class MachineBehaviorOptions
{
    public List<StateFlowBindingOverrideOptions> Overrides { get; set; } = [];
}

public sealed class StateFlowBindingOverrideOptions
{
    public EquipmentState State { get; set; }
    public Guid ProjectId { get; set; }
    public string? ProjectVersion { get; set; }
    public Guid FlowId { get; set; }
    public StateFlowChannel Channel { get; set; }
    public string? CodeHandlerKey { get; set; }
    public bool Required { get; set; }
    public string? Source { get; set; }
}
