// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using System.Text.Json;
using System.Text.Json.Serialization;
using BRAVANIA.Core.Cfg.Options;
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Cfg;

namespace BRAVANIA.Machine.Configuration;

public interface IActiveMachineDefinition
{
    MachineDefinitionVersion Version { get; }
    /// <summary>A private copy of the active definition.</summary>
    MachineDefinition Capture();
}

public interface IMachineDocument
{
    MachineEditSnapshot BeginEdit();
    void Save(MachineEditSnapshot snapshot);
}

public sealed record MachineDefinitionVersion(string ContentHash);

public sealed record MachineEditSnapshot(MachineDefinition Definition);

/// <summary>The machine file: known sections as properties, any other section kept as raw JSON.</summary>
public sealed class MachineDefinition
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string MachineType { get; set; } = string.Empty;
    public string EquipmentId { get; set; } = string.Empty;
    public EquipmentOptions? Equipment { get; set; }
    public MachineBehaviorOptions Behavior { get; set; } = new();
    public MotionConfig Motion { get; set; } = new();
    public CommOptions Communication { get; set; } = new();
    public List<MonitorRuleOptions> MonitorRules { get; set; } = [];

    /// <summary>Sections this type does not model (e.g. OnlineInteraction); written back unchanged.</summary>
    [JsonExtensionData, JsonInclude]
    internal Dictionary<string, JsonElement>? OtherSections { get; set; }

    /// <summary>Deserializes the named top-level section (name compared case-insensitively), or gives new T() when absent or null.</summary>
    public T GetSection<T>(string section) where T : class, new()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(section);
        var root = JsonSerializer.SerializeToElement(this, JsonOptions);
        foreach (var property in root.EnumerateObject())
            if (string.Equals(property.Name, section, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind != JsonValueKind.Null)
                return property.Value.Deserialize<T>(JsonOptions) ?? new T();
        return new T();
    }
}

/// <summary>A safety monitor rule: Decision is taken when the watched points are in TriggerState, combined per MatchMode.</summary>
public sealed class MonitorRuleOptions
{
    public bool Enabled { get; set; } = true;
    public string RuleId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Enforcement { get; set; }
    public SafetyConditionMatchMode MatchMode { get; set; }
    public List<string> PointKeys { get; set; } = [];
    public bool TriggerState { get; set; } = true;
    public SafetyDecision Decision { get; set; }
    public AlarmLevel? AlarmLevel { get; set; }
}
