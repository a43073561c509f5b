// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Plugin.SDK.Settings;

/// <summary>The values a string setting may take (shown as a choice list).</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SettingsOptionsAttribute(params string[] options) : Attribute
{
    public IReadOnlyList<string> Options { get; } = options;
}
