/*
 * Turns equipment configuration into a tree of part objects and collects binding errors along the
 * way. Build walks every station and module and builds each declared part recursively through
 * CreatePart. CreatePart sets the part's identity, parameters and ports, checks its port bindings
 * against the module's owned resources and a resource map shared by all modules, and registers its
 * usage counters. A second pass then checks every reference parameter against the whole
 * configuration. Last, each node is marked failed if any error sits at or below its path. A bad
 * id, a duplicate path, an unregistered type or a creation failure drops that part and its whole
 * subtree; other issues only mark the node.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BRAVANIA.Core.Hardware;
using System.Linq;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Equipment.Maintenance;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

[Singleton]
public sealed class PartTreeBuilder
{
    internal PartTreeBuildResult Build(
        EquipmentOptions equipment,
        IPartTypeRegistry types,
        IHardwareUsageRecorder usageRecorder)
    {
        var issues = new List<BindingValidationIssue>();
        // Shared across all stations and compared ignoring case, so "Arm" and "arm" are the same
        // path even when they sit in different modules.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps each exclusive resource, by kind and upper-cased key, to the first port path that
        // claimed it. It is shared by all modules, so a clash is caught across stations.
        var usedResources = new Dictionary<(HardwareResourceKeyKind, string), string>();
        var rootParts = new List<PartBase>();

        foreach (StationOptions station in equipment.Stations)
        {
            foreach (ModuleOptions module in station.Modules)
            {
                // Keys are upper-cased to match the form built in ValidatePorts. An empty set
                // turns the ownership check off for this module.
                var owned = new HashSet<(HardwareResourceKeyKind, string)>();
                foreach (HardwareResourceRef resource in module.HardwareResources)
                    owned.Add((resource.Kind, resource.Key.ToUpperInvariant()));

                foreach (PartDecl declaration in module.Parts)
                {
                    PartBase? part = CreatePart(
                        declaration,
                        parent: null,
                        stationKey: station.Key,
                        types,
                        usageRecorder,
                        owned,
                        usedResources,
                        paths,
                        issues);
                    if (part is not null)
                        rootParts.Add(part);
                }
            }
        }

        // Works from the declarations held by the equipment options, not from the built tree.
        foreach ((string partPath, PartDecl declaration) in equipment.EnumerateParts())
        {
            // Unregistered types are skipped here; CreatePart reports them as E1.
            if (!types.TryGet(declaration.Type, out PartTypeDescriptor descriptor))
                continue;
            foreach (PartParameterDefinition definition in PartParameterMetadata.GetDefinitions(descriptor.ClrType))
            {
                // Only parameters with a reference attribute are checked here.
                // PartParameterMetadata.Apply handles the others during creation.
                if (definition.Reference is null)
                    continue;
                // An absent key is an error, but an empty value passes: Split drops the blank
                // entry, so no path is checked and null comes back.
                if (!declaration.Params.TryGetValue(definition.Key, out string? value))
                {
                    AddIssue(issues, "E1", partPath + "." + definition.Key,
                        "缺少部件角色配置；未安装的能力也需显式填写空值。");
                    continue;
                }

                string? issue = ValidateReferencePaths(value, definition.Reference, equipment, types);
                if (issue is not null)
                    AddIssue(issues, "E4", partPath + "." + definition.Key, issue);
            }
        }

        var tree = new PartTree(rootParts);
        foreach (PartBase node in tree.All())
        {
            var messages = new List<string>();
            foreach (BindingValidationIssue issue in issues)
            {
                // The "." boundary makes an issue at "Arm.Gripper.Out" mark "Arm" and
                // "Arm.Gripper" but not "ArmX". A dropped child's issue still marks its parent,
                // because the child's path stays under the parent's.
                if (issue.Severity == BindingValidationSeverity.Error &&
                    (string.Equals(issue.Path, node.Path, StringComparison.OrdinalIgnoreCase) ||
                     issue.Path.StartsWith(node.Path + ".", StringComparison.OrdinalIgnoreCase)))
                {
                    messages.Add($"[{issue.Code}] {issue.Path}: {issue.Message}");
                }
            }

            if (messages.Count > 0)
                node.SetConfigurationFailure(string.Join(Environment.NewLine, messages));
        }

        return new PartTreeBuildResult(tree, new BindingValidationReport(issues));
    }

    /// <summary>
    /// Returns the first problem found as a message, or null if every path is valid. For example,
    /// "a; ;b" splits into "a" and "b".
    /// </summary>
    internal static string? ValidateReferencePaths(
        string text,
        PartReferenceAttribute reference,
        EquipmentOptions equipment,
        IPartTypeRegistry types)
    {
        string[] paths = text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A single-target role rejects two or more paths, but it accepts none.
        if (!reference.Multiple && paths.Length > 1)
            return "此角色只允许选择一个部件。";
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            // Duplicates are found ignoring case, so "Arm;arm" fails.
            if (!unique.Add(path))
                return "重复引用部件 " + path + "。";
            PartDecl target;
            // Only InvalidOperationException is turned into an issue message; any other exception
            // from the lookup passes through.
            try
            {
                target = equipment.GetRequiredPart(path);
            }
            catch (InvalidOperationException exception)
            {
                return exception.Message;
            }
            // The target's type must be registered, and its CLR type must be assignable to the
            // capability type.
            if (!types.TryGet(target.Type, out PartTypeDescriptor descriptor) ||
                !reference.Capability.IsAssignableFrom(descriptor.ClrType))
                return $"部件 {path} 不能提供 {reference.Capability.Name} 能力。";
        }
        return null;
    }

    /// <summary>
    /// Builds one declared part and its subtree depth-first. It returns null after recording an
    /// issue when the part cannot be built. The path set, the resource map and the issue list are
    /// shared by the whole build.
    /// </summary>
    private static PartBase? CreatePart(
        PartDecl declaration,
        PartBase? parent,
        string stationKey,
        IPartTypeRegistry types,
        IHardwareUsageRecorder usageRecorder,
        HashSet<(HardwareResourceKeyKind, string)> owned,
        Dictionary<(HardwareResourceKeyKind, string), string> usedResources,
        HashSet<string> paths,
        List<BindingValidationIssue> issues)
    {
        string id = declaration.Id.Trim();
        // The path is worked out before the id is checked, so even a rejected id gets a location,
        // such as "Arm.Gripper".
        string path = parent is null ? id : parent.Path + "." + id;
        // '.' is the path separator and ';' separates reference lists, so neither may appear
        // inside an id.
        if (id.Length == 0 || id.Contains('.') || id.Contains(';') || id.Any(c => c >= 128 || char.IsWhiteSpace(c)))
        {
            AddIssue(issues, "E3", path, "部件 Key 必须是非空 ASCII 路径段。");
            return null;
        }
        // The first declaration to claim a path wins; a later duplicate is dropped along with its
        // subtree.
        if (!paths.Add(path))
        {
            AddIssue(issues, "E3", path, "部件路径重复。");
            return null;
        }
        if (!types.TryGet(declaration.Type, out PartTypeDescriptor type))
        {
            AddIssue(issues, "E1", path, "部件类型 " + declaration.Type + " 未注册。");
            return null;
        }

        PartBase part;
        try
        {
            // The registered type must have a public parameterless constructor. An exception
            // anywhere in this block, including a bad due count from RegisterUsageCounters, drops
            // the part as E1.
            part = Activator.CreateInstance(type.ClrType) as PartBase
                ?? throw new InvalidOperationException("注册类型不是 PartBase。");
            part.Key = id;
            part.Path = path;
            part.DisplayName = declaration.DisplayName ?? id;
            part.Parent = parent;
            part.OwningStationKey = stationKey;
            // The parameters are copied into a case-insensitive dictionary, so lookups ignore case
            // whatever comparer the declaration used.
            part.Params = new ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(declaration.Params, StringComparer.OrdinalIgnoreCase));
            part.UsageRecorder = usageRecorder;
            part.SetPortConfiguration(declaration.Ports);

            // Parameter errors are recorded as E7, but the part stays in the tree.
            PartParameterMetadata.Apply(
                part,
                part.Params,
                (parameter, message) => AddIssue(issues, "E7", path + "." + parameter.Key, message));

            ValidatePorts(declaration, part.GetType(), path, owned, usedResources, issues);
            // Runs last, so counters are registered only after every earlier step has succeeded.
            RegisterUsageCounters(part, usageRecorder);
        }
        catch (Exception exception)
        {
            AddIssue(issues, "E1", path, "部件创建失败：" + exception.Message);
            return null;
        }

        // Children are built only after the parent is fully set up, because each child's path is
        // built from parent.Path. A failed child does not affect its siblings.
        var children = new List<PartBase>();
        foreach (PartDecl child in declaration.Parts)
        {
            PartBase? childPart = CreatePart(
                child,
                part,
                stationKey,
                types,
                usageRecorder,
                owned,
                usedResources,
                paths,
                issues);
            if (childPart is not null)
                children.Add(childPart);
        }
        part.Children = children.AsReadOnly();
        return part;
    }

    /// <summary>
    /// Checks each declared port of the part's type against its configured resource. It also claims
    /// exclusive resources in the shared map and flags configured ports that the type does not
    /// declare.
    /// </summary>
    private static void ValidatePorts(
        PartDecl declaration,
        Type type,
        string path,
        HashSet<(HardwareResourceKeyKind, string)> owned,
        Dictionary<(HardwareResourceKeyKind, string), string> usedResources,
        List<BindingValidationIssue> issues)
    {
        IReadOnlyList<PartPortDefinition> definitions = PartPortMetadata.GetDefinitions(type);
        // Later duplicate keys are reported and ignored; the first configuration is kept.
        var configured = new Dictionary<string, PartPortConfiguration>(StringComparer.OrdinalIgnoreCase);
        foreach (PartPortConfiguration configuration in declaration.Ports)
        {
            if (!configured.TryAdd(configuration.Key, configuration))
                AddIssue(issues, "E3", path + "." + configuration.Key, "端口重复配置。");
        }
        foreach (PartPortDefinition definition in definitions)
        {
            string portPath = path + "." + definition.Name;
            // Remove takes matched entries out, so whatever remains afterwards is an undeclared
            // port. A configuration with a null resource counts as unconfigured.
            if (!configured.Remove(definition.Name, out PartPortConfiguration? configuration) ||
                configuration.Resource is null)
            {
                if (!definition.Optional)
                    AddIssue(issues, "E1", portPath, "必需端口未配置资源。");
                continue;
            }

            HardwareResourceRef resource = configuration.Resource;
            // Both the resource's kind and any expected kind stated in the configuration must
            // equal the kind the port declares.
            if (resource.Kind != definition.Kind ||
                (configuration.ExpectedKind is { } expected && expected != definition.Kind))
            {
                AddIssue(issues, "E4", portPath,
                    $"端口要求 {definition.Kind}，配置为 {resource.Kind}。");
                continue;
            }
            if (!HardwareResourceKeys.IsCanonical(resource.Key) ||
                !HardwareResourceKeys.TryParse(resource.Key, out HardwareResourceKeyInfo info) ||
                info.Kind != resource.Kind)
            {
                AddIssue(issues, "E7", portPath, "资源 Key " + resource.Key + " 非法或种类不匹配。");
                continue;
            }
            var canonical = (resource.Kind, resource.Key.ToUpperInvariant());
            // The ownership check is skipped when the module lists no resources.
            if (owned.Count > 0 && !owned.Contains(canonical))
                AddIssue(issues, "E5", portPath, "资源 " + resource.Key + " 不在本模组硬件归属表内。");
            // Slave and Var resources may be shared between ports; every other kind is exclusive.
            bool shareable = resource.Kind is HardwareResourceKeyKind.Slave or HardwareResourceKeyKind.Var;
            // The clash is reported on both ports. The map keeps the first claimer, so a third
            // claimer is reported against the first one too.
            if (!shareable && usedResources.TryGetValue(canonical, out string? otherPort))
            {
                AddIssue(issues, "E5", portPath, $"资源 {resource.Key} 已被端口 {otherPort} 占用。");
                AddIssue(issues, "E5", otherPort, $"资源 {resource.Key} 与端口 {portPath} 重复占用。");
            }
            else
            {
                // TryAdd keeps the first claimer, even for shareable kinds.
                usedResources.TryAdd(canonical, portPath);
            }
        }
        foreach (PartPortConfiguration extra in configured.Values)
            AddIssue(issues, "E2", path + "." + extra.Key, "部件没有声明此端口。");
    }

    private static void RegisterUsageCounters(PartBase part, IHardwareUsageRecorder? recorder)
    {
        if (recorder is null) return;
        // Every profile is checked before any counter is registered, so a part dropped for a bad
        // due count leaves no counter behind.
        var definitions = new List<HardwareUsageCounterDefinition>();
        foreach (PartUsageCounterProfile profile in part.UsageCounters)
        {
            // A profile with a blank operation key is skipped without an error.
            if (string.IsNullOrWhiteSpace(profile.OperationKey)) continue;
            long due = profile.DefaultDueCount;
            // The parameter overrides the default only when it is present. A present value that is
            // not numeric or not positive throws, and CreatePart then drops the part.
            if (!string.IsNullOrWhiteSpace(profile.DueCountParam) &&
                part.Params.TryGetValue(profile.DueCountParam, out string? text))
            {
                if (!long.TryParse(text, out due) || due <= 0)
                    throw new InvalidOperationException(
                        $"部件 {part.Path} 的维护次数 {profile.DueCountParam} 必须为正整数。");
            }
            // A default due count of zero or less turns the counter off without any issue.
            if (due <= 0) continue;
            string operation = profile.OperationKey.Trim();
            // The id is lower-cased: part path "Arm.Gripper" with operation "Clamp" gives
            // "part.arm.gripper.clamp".
            definitions.Add(new HardwareUsageCounterDefinition(
                ("part." + part.Path + "." + operation).ToLowerInvariant(),
                part.Path,
                part.DisplayName,
                operation,
                profile.DisplayName,
                due,
                profile.WarnRatio));
        }
        foreach (HardwareUsageCounterDefinition definition in definitions)
            recorder.Register(definition);
    }

    /// <summary>
    /// Every issue is recorded with Error severity, so every issue takes part in marking nodes in
    /// Build.
    /// </summary>
    private static void AddIssue(
        List<BindingValidationIssue> issues,
        string code,
        string path,
        string message)
        => issues.Add(new BindingValidationIssue(code, path, BindingValidationSeverity.Error, message));
}
