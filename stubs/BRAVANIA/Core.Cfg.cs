// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Core.Cfg;

/// <summary>Names the configuration section an options class binds to.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CfgPathAttribute(string path) : Attribute
{
    public string Path { get; } = path;
}
