/*
 * View models for an equipment configuration editor. A tree of nodes (equipment, station, module,
 * part) wraps configuration objects, with editable parameter rows for parts and modules, display
 * rows for hardware endpoints and rows for validation issues. Setters write each edit straight
 * into the wrapped object (the node's Source, PartDecl.Params or ModuleOptions.Parameters) and
 * then call a markDirty callback supplied by the caller. Tree nodes keep a parent link, so a
 * change can re-raise path and summary notifications upward to the root and, for key or name
 * edits, down through the subtree.
 */
using Plugin.Platform.Equipment.Engineering;
using Plugin.Platform.Equipment.Services;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.UI.Foundation.Mvvm;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;

namespace Plugin.Platform.Equipment.ViewModels;

/// <summary>
/// Immutable pairing of a part type key with the text shown for it.
/// </summary>
public sealed class EqpPartTypeOption
{
    public EqpPartTypeOption(string typeKey, string displayName)
    {
        TypeKey = typeKey;
        DisplayName = displayName;
    }

    public string TypeKey { get; }

    public string DisplayName { get; }
}

/// <summary>
/// Read-only row that ties a binding path to a hardware endpoint. Category is copied from the
/// endpoint at construction, and the three text fields are stored as given; the static helpers
/// below build such text from an endpoint.
/// </summary>
public sealed class PartPortBindingViewModel
{
    internal PartPortBindingViewModel(
        string bindingPath,
        HardwareEndpointOption endpoint,
        string resourceText,
        string endpointText,
        string addressText)
    {
        BindingPath = bindingPath;
        Source = endpoint;
        Category = endpoint.Category;
        ResourceText = resourceText;
        EndpointText = endpointText;
        AddressText = addressText;
    }

    internal HardwareEndpointOption Source { get; }

    internal string BindingPath { get; }

    public string Category { get; }

    public string ResourceText { get; }

    public string EndpointText { get; }

    public string AddressText { get; }

    /// <summary>
    /// Returns ResourceKey alone when DisplayName is blank or matches the key exactly (ordinal,
    /// case-sensitive). Otherwise it returns "Name [key]", so DisplayName "Gripper" with key "DO3"
    /// gives "Gripper [DO3]".
    /// </summary>
    internal static string FormatEndpointText(HardwareEndpointOption endpoint)
    {
        return string.IsNullOrWhiteSpace(endpoint.DisplayName)
            || string.Equals(endpoint.DisplayName, endpoint.ResourceKey, StringComparison.Ordinal)
            ? endpoint.ResourceKey
            : endpoint.DisplayName + " [" + endpoint.ResourceKey + "]";
    }

    /// <summary>
    /// TCP endpoints (category matched case-insensitively) give the card plus a host address. Every
    /// other category builds channel, global, module and wire pieces, each left empty when its
    /// source value is missing, and JoinParts drops the empty ones. For example, category "di",
    /// LocalIndex 4, no global index, no module, no wire and card key "Card1" gives "Card1 · DI 4".
    /// </summary>
    internal static string BuildAddressText(HardwareEndpointOption endpoint)
    {
        if (string.Equals(endpoint.Category, "TCP", StringComparison.OrdinalIgnoreCase))
        {
            // The port is appended only when it is present and positive: host "plc1" with port 502
            // gives "plc1:502", while a null or 0 port leaves just "plc1".
            string endpointAddress = endpoint.ConnectionPort is > 0
                ? $"{endpoint.ConnectionAddress}:{endpoint.ConnectionPort}"
                : endpoint.ConnectionAddress;
            return JoinParts(FormatCard(endpoint), endpointAddress);
        }

        // AXIS endpoints use a fixed axis label before the index. Other categories use their
        // upper-cased name, so "di" with index 4 becomes "DI 4".
        string channelAddress = endpoint.LocalIndex is null
            ? string.Empty
            : string.Equals(endpoint.Category, "AXIS", StringComparison.OrdinalIgnoreCase)
                ? $"本地轴 {endpoint.LocalIndex.Value}"
                : $"{endpoint.Category.ToUpperInvariant()} {endpoint.LocalIndex.Value}";
        string globalAddress = endpoint.GlobalIndex is null
            ? string.Empty
            : string.Equals(endpoint.Category, "AXIS", StringComparison.OrdinalIgnoreCase)
                ? $"全局轴 {endpoint.GlobalIndex.Value}"
                : $"全局通道 {endpoint.GlobalIndex.Value}";
        // Shows the module key alone, or "key/address" when a module address is also set. A blank
        // key hides the module piece even if an address exists.
        string moduleAddress = string.IsNullOrWhiteSpace(endpoint.ModuleKey)
            ? string.Empty
            : string.IsNullOrWhiteSpace(endpoint.ModuleAddress)
                ? endpoint.ModuleKey
                : endpoint.ModuleKey + "/" + endpoint.ModuleAddress;
        string wireAddress = string.IsNullOrWhiteSpace(endpoint.WireAddress)
            ? string.Empty
            : "线号 " + endpoint.WireAddress;
        return JoinParts(FormatCard(endpoint), channelAddress, globalAddress, moduleAddress, wireAddress);
    }

    /// <summary>
    /// Follows the same rule as FormatEndpointText, applied to the card. When the display name is
    /// blank, CardKey is returned as is, even if it is blank too; JoinParts then leaves it out.
    /// </summary>
    private static string FormatCard(HardwareEndpointOption endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint.CardDisplayName))
        {
            return endpoint.CardKey;
        }

        return string.IsNullOrWhiteSpace(endpoint.CardKey)
            || string.Equals(endpoint.CardDisplayName, endpoint.CardKey, StringComparison.Ordinal)
            ? endpoint.CardDisplayName
            : endpoint.CardDisplayName + " [" + endpoint.CardKey + "]";
    }

    /// <summary>
    /// Skips null and whitespace pieces before joining with " · ". If every piece is empty, the
    /// result is an empty string, not a separator.
    /// </summary>
    private static string JoinParts(params string[] parts)
    {
        return string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }
}

/// <summary>
/// Immutable hardware resource row for a module. AxisIndex stays null unless it is passed.
/// </summary>
public sealed class ModuleHardwareResourceViewModel
{
    public ModuleHardwareResourceViewModel(string category, string resourceText, string addressText, string resourceKey, int? axisIndex = null)
    {
        Category = category;
        ResourceText = resourceText;
        AddressText = addressText;
        ResourceKey = resourceKey;
        AxisIndex = axisIndex;
    }

    public string Category { get; }

    public string ResourceText { get; }

    public string AddressText { get; }

    public string ResourceKey { get; }

    public int? AxisIndex { get; }
}

/// <summary>
/// Wraps a module template with the name of its provider.
/// </summary>
public sealed class EqpModuleTemplateViewModel
{
    public EqpModuleTemplateViewModel(string providerName, EqpModuleTemplate template)
    {
        ProviderName = providerName;
        Template = template;
    }

    public string ProviderName { get; }

    public EqpModuleTemplate Template { get; }

    /// <summary>
    /// Joins the provider and template names, e.g. "ProviderA / Linear axis".
    /// </summary>
    public string DisplayName => ProviderName + " / " + Template.DisplayName;

    public string Description => Template.Description;
}

/// <summary>
/// Edits one parameter of a part. The value is stored as text in part.Params under the definition's
/// key and checked against the definition and an optional reference validator.
/// </summary>
public sealed class PartParameterValueViewModel : ObservableObject
{
    private readonly PartDecl _part;
    private readonly PartParameterDefinition _definition;
    private readonly Action _markDirty;
    private readonly Func<string, string?>? _validateReference;
    private string _valueText;
    private string _validationText = string.Empty;

    internal PartParameterValueViewModel(
        PartDecl part,
        PartParameterDefinition definition,
        Action markDirty,
        Func<string, string?>? validateReference = null)
    {
        _part = part;
        _definition = definition;
        _markDirty = markDirty;
        _validateReference = validateReference;
        // Uses the stored value when present, otherwise the definition's default text. The default
        // is not written into Params until the user edits the row.
        _valueText = part.Params.TryGetValue(definition.Key, out string? value)
            ? value
            : definition.DefaultText;
        // Validates at once so that a stored value that is already invalid shows its error before
        // any edit.
        Validate();
    }

    public string Key => _definition.Key;

    public bool HasPartReference => _definition.Reference is not null;

    internal PartReferenceAttribute? Reference => _definition.Reference;

    public string DisplayName => _definition.DisplayName;

    public string Description => _definition.Description;

    public string GroupName => _definition.GroupName;

    public string UnitText => _definition.Unit;

    public string ValueText
    {
        get => _valueText;
        set
        {
            // A null value is treated as empty text.
            string next = value ?? string.Empty;
            if (!SetProperty(ref _valueText, next))
                return;

            // The displayed text keeps what was typed, but the stored parameter is trimmed, so " 5
            // " stays on screen and is saved as "5". The value is written even when validation
            // then fails.
            _part.Params[Key] = _valueText.Trim();
            Validate();
            _markDirty();
        }
    }

    public string ValidationText
    {
        get => _validationText;
        private set => SetProperty(ref _validationText, value);
    }

    /// <summary>
    /// A non-null message from the reference validator takes precedence, and the metadata check is
    /// skipped. Otherwise TryNormalize decides: its normalized output is discarded and only its
    /// error text is kept. Both checks see the untrimmed text.
    /// </summary>
    private void Validate()
    {
        string? referenceError = _validateReference?.Invoke(_valueText);
        if (referenceError is not null)
        {
            ValidationText = referenceError;
            return;
        }

        ValidationText = PartParameterMetadata.TryNormalize(
            _definition,
            _valueText,
            out _,
            out string? error)
            ? string.Empty
            : error!;
    }
}

/// <summary>
/// Edits one entry of module.Parameters, which stores values as JsonElement. The text is converted
/// according to the declared value type.
/// </summary>
public sealed class ModuleParameterTemplateValueViewModel : ObservableObject
{
    private readonly ModuleOptions _module;
    private readonly Action _markDirty;
    private string _valueText;

    /// <summary>
    /// A key the module lacks is seeded with the template default here, so building the row already
    /// changes the module, without calling markDirty.
    /// </summary>
    public ModuleParameterTemplateValueViewModel(ModuleOptions module, EqpModuleParamTemplate parameter, Action markDirty)
    {
        _module = module;
        _markDirty = markDirty;
        Key = parameter.Key;
        DisplayName = parameter.DisplayName;
        Description = parameter.Description;
        ValueType = parameter.ValueType;
        Unit = parameter.Unit;
        Required = parameter.Required;
        if (!_module.Parameters.ContainsKey(Key))
        {
            _module.Parameters[Key] = parameter.DefaultValue;
        }

        _valueText = FormatValue(_module.Parameters[Key]);
    }

    /// <summary>
    /// Row for a parameter with no template. It is treated as a String, so edits are stored as JSON
    /// strings. A missing key stays absent until the first edit.
    /// </summary>
    public ModuleParameterTemplateValueViewModel(ModuleOptions module, string key, Action markDirty)
    {
        _module = module;
        _markDirty = markDirty;
        Key = key;
        DisplayName = key;
        Description = string.Empty;
        ValueType = "String";
        Unit = null;
        Required = false;
        _valueText = module.Parameters.TryGetValue(key, out var value) ? FormatValue(value) : string.Empty;
    }

    public string Key { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string ValueType { get; }
    public string? Unit { get; }
    public bool Required { get; }

    public string ValueText
    {
        get => _valueText;
        set
        {
            if (SetProperty(ref _valueText, value ?? string.Empty))
            {
                // Each accepted change replaces the stored JsonElement with a newly converted one.
                _module.Parameters[Key] = ConvertValue(_valueText, ValueType);
                _markDirty();
            }
        }
    }

    public string UnitText => string.IsNullOrWhiteSpace(Unit) ? string.Empty : Unit!;

    /// <summary>
    /// Strings appear unquoted, numbers as their raw JSON text, booleans as lowercase "true" or
    /// "false", and null or undefined as empty. Objects and arrays fall through to their raw JSON.
    /// </summary>
    private static string FormatValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
            _ => value.GetRawText(),
        };
    }

    /// <summary>
    /// Trims the text, then tries only the parse that matches the declared type. Anything that does
    /// not parse is stored as a JSON string of the trimmed text. For ValueType "Int32", "12"
    /// becomes the number 12, while "12.5" becomes the string "12.5", because int types never try a
    /// double parse. An integer outside the Int32 range is also stored as a string.
    /// </summary>
    private static JsonElement ConvertValue(string value, string valueType)
    {
        string trimmed = value.Trim();
        try
        {
            if (IsIntType(valueType) && int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
            {
                return JsonSerializer.SerializeToElement(intValue);
            }

            if (IsDoubleType(valueType) && double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleValue))
            {
                return JsonSerializer.SerializeToElement(doubleValue);
            }

            if (IsBoolType(valueType) && bool.TryParse(trimmed, out bool boolValue))
            {
                return JsonSerializer.SerializeToElement(boolValue);
            }
        }
        catch (Exception)
        {
            return JsonSerializer.SerializeToElement(trimmed);
        }

        return JsonSerializer.SerializeToElement(trimmed);
    }

    /// <summary>
    /// Type names are compared case-insensitively, so "int32" and "INT" both count as integer
    /// types.
    /// </summary>
    private static bool IsIntType(string valueType) =>
        string.Equals(valueType, "Int32", StringComparison.OrdinalIgnoreCase)
        || string.Equals(valueType, "Int64", StringComparison.OrdinalIgnoreCase)
        || string.Equals(valueType, "Int", StringComparison.OrdinalIgnoreCase);

    private static bool IsDoubleType(string valueType) =>
        string.Equals(valueType, "Double", StringComparison.OrdinalIgnoreCase)
        || string.Equals(valueType, "Single", StringComparison.OrdinalIgnoreCase)
        || string.Equals(valueType, "Decimal", StringComparison.OrdinalIgnoreCase);

    private static bool IsBoolType(string valueType) =>
        string.Equals(valueType, "Boolean", StringComparison.OrdinalIgnoreCase)
        || string.Equals(valueType, "Bool", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One node of the equipment tree. Its fields mirror the Source object: SyncFromSource pulls values
/// in, ApplyToSource pushes them back. Adding and deleting children are left to handlers passed in
/// by the owner.
/// </summary>
public sealed class EqpTreeNodeViewModel : ObservableObject
{
    private readonly Action<EqpTreeNodeViewModel>? _addChildHandler;
    private readonly Action<EqpTreeNodeViewModel>? _deleteHandler;
    private readonly Action _markDirty;
    private readonly Func<string, string> _partTypeDisplayNameResolver;
    private readonly Func<ModuleOptions, string> _moduleHardwareSummaryResolver;
    private string _description;
    private bool _isSelected;
    private string _moduleId = string.Empty;
    private string _name = string.Empty;
    private string _key = string.Empty;
    private string _partType = string.Empty;
    private bool _isExpanded = true;

    public EqpTreeNodeViewModel(
        EqpTreeNodeKind kind,
        EqpTreeNodeViewModel? parent,
        object source,
        Action markDirty,
        Action<EqpTreeNodeViewModel>? addChildHandler,
        Action<EqpTreeNodeViewModel>? deleteHandler,
        Func<string, string>? partTypeDisplayNameResolver = null,
        Func<ModuleOptions, string>? moduleHardwareSummaryResolver = null)
    {
        Kind = kind;
        Parent = parent;
        // source and markDirty are required. The resolvers default to returning the part type
        // unchanged and to an empty hardware summary.
        Source = source ?? throw new ArgumentNullException(nameof(source));
        _markDirty = markDirty ?? throw new ArgumentNullException(nameof(markDirty));
        _addChildHandler = addChildHandler;
        _deleteHandler = deleteHandler;
        _partTypeDisplayNameResolver = partTypeDisplayNameResolver ?? (type => type);
        _moduleHardwareSummaryResolver = moduleHardwareSummaryResolver ?? (_ => string.Empty);
        Children = new ObservableCollection<EqpTreeNodeViewModel>();
        // Both commands forward this node to the owner's handler. They can execute only when that
        // handler was supplied, and for delete only when the node is not the equipment root.
        AddChildCommand = new RelayCommand(_ => _addChildHandler?.Invoke(this), _ => CanAddChild);
        DeleteCommand = new RelayCommand(_ => _deleteHandler?.Invoke(this), _ => CanDelete);
    }

    public EqpTreeNodeKind Kind { get; }
    public EqpTreeNodeViewModel? Parent { get; }
    public object Source { get; }
    public ObservableCollection<EqpTreeNodeViewModel> Children { get; }
    public ICommand AddChildCommand { get; }
    public ICommand DeleteCommand { get; }

    public bool CanAddChild => _addChildHandler is not null;
    public bool CanDelete => Kind != EqpTreeNodeKind.Equipment && _deleteHandler is not null;
    public bool IsStation => Kind == EqpTreeNodeKind.Station;
    public bool IsModule => Kind == EqpTreeNodeKind.Module;
    public bool IsPart => Kind == EqpTreeNodeKind.Part;
    public bool IsEquipment => Kind == EqpTreeNodeKind.Equipment;

    /// <summary>
    /// Kept as free text. ApplyToSource stores Guid.Empty in the module when the text is not a
    /// valid Guid, but the typed text stays in the field.
    /// </summary>
    public string ModuleId
    {
        get => _moduleId;
        set => SetAndApply(ref _moduleId, value ?? string.Empty);
    }

    public string Name
    {
        get => _name;
        set => SetAndApply(ref _name, value ?? string.Empty);
    }

    /// <summary>
    /// Ignored on Part nodes, so a part's Id changes only through SyncFromSource. On other kinds a
    /// change refreshes the whole subtree, because descendant paths include this key.
    /// </summary>
    public string Key
    {
        get => _key;
        set
        {
            if (Kind == EqpTreeNodeKind.Part)
                return;

            if (!SetProperty(ref _key, value ?? string.Empty))
                return;

            ApplyToSource();
            RefreshSubtreePresentation();
            _markDirty();
        }
    }

    /// <summary>
    /// Pushes the new type to the source but notifies only PartType and Summary on this node.
    /// Ancestors are not refreshed.
    /// </summary>
    public string PartType
    {
        get => _partType;
        set
        {
            string next = value ?? string.Empty;
            if (_partType == next)
                return;

            _partType = next;
            ApplyToSource();
            OnPropertyChanged(nameof(PartType));
            OnPropertyChanged(nameof(Summary));
            _markDirty();
        }
    }

    /// <summary>
    /// ApplyToSource writes the description only for EquipmentOptions. For other kinds the value is
    /// kept on the node alone.
    /// </summary>
    public string Description
    {
        get => _description;
        set
        {
            if (!SetProperty(ref _description, value))
                return;

            ApplyToSource();
            _markDirty();
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public string KindLabel => Kind switch
    {
        EqpTreeNodeKind.Equipment => Loc.T("Equipment.NodeKind.Equipment", "整机"),
        EqpTreeNodeKind.Station => Loc.T("Equipment.NodeKind.Station", "工站"),
        EqpTreeNodeKind.Module => Loc.T("Equipment.NodeKind.Module", "模组"),
        EqpTreeNodeKind.Part => Loc.T("Equipment.NodeKind.Part", "部件"),
        _ => Kind.ToString(),
    };

    public string IconKey => Kind switch
    {
        EqpTreeNodeKind.Equipment => "Factory",
        EqpTreeNodeKind.Station => "Process",
        EqpTreeNodeKind.Module => "Package",
        EqpTreeNodeKind.Part => "Settings",
        _ => "Settings",
    };

    public string AddChildLabel => Kind switch
    {
        EqpTreeNodeKind.Equipment => "添加工站",
        EqpTreeNodeKind.Station => "添加模组",
        EqpTreeNodeKind.Module or EqpTreeNodeKind.Part => "添加部件",
        _ => string.Empty,
    };

    public string DisplayLabel => string.IsNullOrWhiteSpace(Name) ? (Kind == EqpTreeNodeKind.Equipment ? "未命名整机" : KindLabel) : Name;

    /// <summary>
    /// The root gives "/Equipment/&lt;name&gt;" and each descendant appends its PathSegment.
    /// Equipment "Line1", station key "S1", module without a key named "Feeder" and part key "cyl"
    /// give "/Equipment/Line1/S1/Feeder/cyl".
    /// </summary>
    public string NodePath => Parent is null ? "/Equipment/" + DisplayValue(Name) : Parent.NodePath + "/" + PathSegment;

    /// <summary>
    /// Non-part nodes return empty. A part nested in another part prefixes the parent's PartPath
    /// with a dot, so part "cyl" under part "gripper" gives "gripper.cyl". The chain stops at the
    /// first ancestor that is not a part.
    /// </summary>
    public string PartPath =>
        Kind != EqpTreeNodeKind.Part
            ? string.Empty
            : Parent?.Kind == EqpTreeNodeKind.Part
                ? Parent.PartPath + "." + Key
                : Key;

    /// <summary>
    /// Equipment and station nodes count their direct children of the next kind down. Module nodes
    /// defer to DescribeModuleHardware, and part nodes show the resolved type name.
    /// </summary>
    public string Summary => Kind switch
    {
        EqpTreeNodeKind.Equipment => $"{Children.Count(child => child.Kind == EqpTreeNodeKind.Station)} 个工站",
        EqpTreeNodeKind.Station => $"{Children.Count(child => child.Kind == EqpTreeNodeKind.Module)} 个模组",
        EqpTreeNodeKind.Module => DescribeModuleHardware(),
        EqpTreeNodeKind.Part => _partTypeDisplayNameResolver(PartType),
        _ => string.Empty,
    };

    /// <summary>
    /// Assigns the backing fields directly, bypassing the setters, so reloading never writes back
    /// to the source or marks the document dirty. A part whose DisplayName is blank shows its Id as
    /// the name, and an empty module Guid shows as empty text.
    /// </summary>
    public void SyncFromSource()
    {
        switch (Source)
        {
            case EquipmentOptions equipment:
                _name = equipment.Name;
                _description = equipment.Description;
                break;
            case StationOptions station:
                _name = station.Name;
                _key = station.Key;
                break;
            case ModuleOptions module:
                _moduleId = module.Id == Guid.Empty ? string.Empty : module.Id.ToString("D");
                _name = module.Name;
                _key = module.Key;
                break;
            case PartDecl part:
                _name = string.IsNullOrWhiteSpace(part.DisplayName) ? part.Id : part.DisplayName;
                _key = part.Id;
                _partType = part.Type;
                break;
        }

        OnPropertyChanged(nameof(ModuleId));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Key));
        OnPropertyChanged(nameof(PartType));
        OnPropertyChanged(nameof(Description));
        RefreshPresentation();
    }

    /// <summary>
    /// Walks up to the root, so ancestor summaries, which count children, are re-read after a
    /// change here.
    /// </summary>
    public void RefreshPresentation()
    {
        OnPropertyChanged(nameof(DisplayLabel));
        OnPropertyChanged(nameof(NodePath));
        OnPropertyChanged(nameof(PartPath));
        OnPropertyChanged(nameof(Summary));
        Parent?.RefreshPresentation();
    }

    /// <summary>
    /// Recurses through all descendants, and each of them also walks up to the root, so ancestors
    /// are notified once per node in the subtree.
    /// </summary>
    public void RefreshSubtreePresentation()
    {
        RefreshPresentation();
        foreach (var child in Children)
            child.RefreshSubtreePresentation();
    }

    /// <summary>
    /// Shared by ModuleId and Name. An unchanged value does nothing; otherwise it stores the value,
    /// pushes it to the source, refreshes the subtree and marks the document dirty, in that order.
    /// </summary>
    private void SetAndApply(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName))
            return;

        ApplyToSource();
        RefreshSubtreePresentation();
        _markDirty();
    }

    /// <summary>
    /// Copies every mirrored field for the source's type, not only the one that changed, so every
    /// field must be current before this is called.
    /// </summary>
    private void ApplyToSource()
    {
        switch (Source)
        {
            case EquipmentOptions equipment:
                equipment.Name = _name;
                equipment.Description = _description;
                break;
            case StationOptions station:
                station.Name = _name;
                station.Key = _key;
                break;
            case ModuleOptions module:
                module.Id = Guid.TryParse(_moduleId, out Guid moduleId) ? moduleId : Guid.Empty;
                module.Name = _name;
                module.Key = _key;
                break;
            case PartDecl part:
                // A part's Id comes from the node key and its DisplayName from the node name.
                part.Id = _key;
                part.DisplayName = _name;
                part.Type = _partType;
                break;
        }
    }

    /// <summary>
    /// A non-blank summary from the resolver wins. Otherwise, and for any source that is not a
    /// ModuleOptions, the count of direct Part children is shown.
    /// </summary>
    private string DescribeModuleHardware()
    {
        if (Source is ModuleOptions module)
        {
            string summary = _moduleHardwareSummaryResolver(module);
            if (!string.IsNullOrWhiteSpace(summary))
                return summary;
        }

        return $"{Children.Count(child => child.Kind == EqpTreeNodeKind.Part)} 个根部件";
    }

    /// <summary>
    /// Stations and modules prefer their key and fall back to the name. Parts always use the key.
    /// Blank values become "&lt;empty&gt;".
    /// </summary>
    private string PathSegment => Kind switch
    {
        EqpTreeNodeKind.Station or EqpTreeNodeKind.Module => string.IsNullOrWhiteSpace(Key) ? DisplayValue(Name) : Key,
        EqpTreeNodeKind.Part => DisplayValue(Key),
        _ => DisplayValue(Name),
    };

    /// <summary>
    /// True when the key is blank or equals the name, ignoring case and surrounding whitespace.
    /// </summary>
    private static bool KeyIsRedundant(string? name, string? key) =>
        string.IsNullOrWhiteSpace(key) || string.Equals(key.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string DisplayValue(string? value) => string.IsNullOrWhiteSpace(value) ? "<empty>" : value;
}

/// <summary>
/// Severity is held as display text. IsError compares it with the error label, so a row built with
/// the string constructor counts as an error only when given exactly that text.
/// </summary>
public sealed class EqpValidationIssueViewModel
{
    public EqpValidationIssueViewModel(string severity, string path, string message)
    {
        Severity = severity;
        Path = path;
        Message = message;
    }

    public EqpValidationIssueViewModel(EquipmentDiagnosticIssue issue)
        : this(MapSeverity(issue.Severity), issue.Path, issue.Message)
    {
    }

    public string Severity { get; }
    public string Path { get; }
    public string Message { get; }
    public bool IsError => Severity == "错误";

    /// <summary>
    /// Only Error maps to the error label; every other severity value is shown as a warning.
    /// </summary>
    private static string MapSeverity(IssueSeverity severity) => severity switch
    {
        IssueSeverity.Error => "错误",
        IssueSeverity.Warning => "警告",
        _ => "警告",
    };
}
