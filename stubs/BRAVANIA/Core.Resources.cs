// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Core.Resources;

/// <summary>Resolves resources of one kind by path for the platform's resource browser.</summary>
public interface IResourceResolver<T>
{
    Type ResourceType { get; }
    string ResourceId { get; }
    IEnumerable<ResourceRow> Rows();
    object? TryResolveObject(string path);
    T Resolve(string path);
    bool TryResolve(string path, out T? value);
}

public sealed record ResourceRow(string Path, string DisplayName, string Kind);
