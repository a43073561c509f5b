/*
 * Exposes the parts of the current device tree as resources with the id Part. Each call reads
 * IDevicePartTree.Tree afresh, so rows and lookups follow whatever tree is current at that moment.
 * An absent tree yields no rows and no matches.
 */
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Core.Resources;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// 部件资源解析器（延迟解析版本）。
/// 通过 IDevicePartTree 动态获取部件，
/// 不依赖启动时快照，支持机台切换。
/// </summary>
[Singleton<IResourceResolver<PartBase>>]
internal sealed class PartResourceResolver : IResourceResolver<PartBase>
{
    private readonly IDevicePartTree _deviceTree;

    public PartResourceResolver(IDevicePartTree deviceTree)
    {
        _deviceTree = deviceTree;
    }

    public Type ResourceType => typeof(PartBase);
    public string ResourceId => "Part";

    public IEnumerable<ResourceRow> Rows()
    {
        var tree = _deviceTree.Tree;
        if (tree is null)
        {
            return Array.Empty<ResourceRow>();
        }
        // The Select is lazy, so rows are produced only when enumerated, from the tree read at
        // call time.
        return tree.All()
            .Select(part => new ResourceRow(part.Path, part.DisplayName, "Part"));
    }

    public object? TryResolveObject(string path)
        => TryResolve(path, out var part) ? part : null;

    /// <summary>
    /// Throws InvalidOperationException when no part matches, which includes the case where there
    /// is no tree.
    /// </summary>
    public PartBase Resolve(string path)
        => TryResolve(path, out var part) ? part! : throw new InvalidOperationException($"部件 '{path}' 不存在。");

    public bool TryResolve(string path, out PartBase? value)
    {
        var tree = _deviceTree.Tree;
        // A linear scan compares paths case-insensitively; if two paths differ only in case, the
        // first one found wins.
        value = tree?.All().FirstOrDefault(part =>
            string.Equals(part.Path, path, StringComparison.OrdinalIgnoreCase));
        return value is not null;
    }
}
