/*
 * Exports a machine's motion-card, I/O, TCP-channel, equipment-structure and safety-rule
 * configuration to a three-sheet Excel workbook. Save first flattens every card's axes and
 * DI/DO/AI/AO channels into single lists, numbered in order across all cards, and collects the TCP
 * channels. Each sheet builder then writes cells into a SheetBuffer by row and column. The
 * equipment sheet looks up module hardware references in those same flattened lists, so its
 * addresses (such as DI3) match the channel numbers on the I/O sheet. Each buffer pads its rows to
 * a common width before MiniExcel writes all sheets in one call.
 */
namespace Plugin.Platform.Equipment.Engineering;

using MiniExcelLibs;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Cfg.Options;
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Hardware;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Equipment.Parts;
using System.Globalization;

internal static class BravaniaIo11WorkbookWriter
{
    /// <summary>
    /// Written into the second cell of the I/O sheet's first row as the template identifier.
    /// </summary>
    internal const string TemplateVersion = "BRAVANIA-IO-1.1";
    /// <summary>
    /// The three sheet-name constants become the keys of the dictionary passed to MiniExcel, so
    /// they are the workbook's sheet names.
    /// </summary>
    internal const string IoSheetName = "IO资源";
    internal const string EquipmentSheetName = "设备结构";
    internal const string SafetyRuleSheetName = "安全规则";

    /// <summary>
    /// Throws InvalidDataException from FormatModuleResources when a part port cannot be matched to
    /// its module's hardware resources, before any file is written.
    /// </summary>
    public static void Save(
        string filePath,
        MotionConfig motion,
        EquipmentOptions equipment,
        CommOptions comm,
        IReadOnlyList<BravaniaIo11ExportedMonitorRule> monitorRules)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(motion);
        ArgumentNullException.ThrowIfNull(equipment);
        ArgumentNullException.ThrowIfNull(monitorRules);

        var cards = motion.Cards ?? [];
        // The I/O sheet always gets at least one axis row; with no configured axes, a default
        // Axis0 at 1000 pulses per mm is used.
        var axes = EnsureAtLeastOneAxis(FlattenAxes(cards));
        var di = FlattenDigital(cards, "DI", card => (card.DiCount, card.Di ?? []));
        var doPoints = FlattenDigital(cards, "DO", card => (card.DoCount, card.Do ?? []));
        var ai = FlattenAnalog(cards, "AI", card => (card.AdCount, card.Ai ?? []));
        var ao = FlattenAnalog(cards, "AO", card => (card.DaCount, card.Ao ?? []));
        var tcpChannels = FlattenTcpChannels(comm);
        // Only the first card supplies the I/O sheet's card type and name; it is null when there
        // are no cards.
        var firstCard = cards.FirstOrDefault();

        var sheets = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [IoSheetName] = BuildIoSheet(firstCard, equipment.Name, axes, di, doPoints, ai, ao, tcpChannels),
            [EquipmentSheetName] = BuildEquipmentSheet(equipment, cards, axes, di, doPoints, ai, ao),
            [SafetyRuleSheetName] = BuildSafetySheet(monitorRules)
        };

        // A bare file name has no directory part, so nothing is created and the file goes to the
        // current directory.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // printHeader is false, so the A, B, C… dictionary keys are not written as a header row;
        // overwriteFile is true, so an existing file is replaced.
        MiniExcel.SaveAs(filePath, sheets, false, "Sheet1", ExcelType.UNKNOWN, null, true);
    }

    /// <summary>
    /// Layout: rows 0–2 hold template, card type and card name; row 3 is blank; the axis table
    /// starts at row 4. Each later section is separated by one skipped row. With two axes, for
    /// example, the axis rows are 5 and 6 and the DI section begins at row 8.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildIoSheet(
        MotionCardOptions? firstCard,
        string equipmentName,
        IReadOnlyList<ExportedAxis> axes,
        IReadOnlyList<ExportedDigital> di,
        IReadOnlyList<ExportedDigital> doPoints,
        IReadOnlyList<ExportedAnalog> ai,
        IReadOnlyList<ExportedAnalog> ao,
        IReadOnlyList<ExportedTcpChannel> tcpChannels)
    {
        var sheet = new SheetBuffer();
        sheet.Set(0, 0, "模板版本");
        sheet.Set(0, 1, TemplateVersion);
        sheet.Set(1, 0, "板卡类型");
        // An empty or whitespace card type, or no card at all, is written as TcpSimulate.
        sheet.Set(1, 1, string.IsNullOrWhiteSpace(firstCard?.CardType) ? "TcpSimulate" : firstCard!.CardType);
        sheet.Set(2, 0, "板卡名称");
        sheet.Set(2, 1, FirstNonEmpty(firstCard?.Name, equipmentName, "Card0"));

        var row = 4;
        sheet.Set(row, 0, "轴名称");
        sheet.Set(row, 1, "导程或齿距或圈距");
        sheet.Set(row, 2, "设置细分");
        sheet.Set(row, 3, "1毫米细分");
        row++;
        foreach (var axis in axes)
        {
            sheet.Set(row, 0, axis.Name);
            // The lead column is fixed at 1 and the subdivision column at 1000; only the
            // per-millimetre value comes from the axis.
            sheet.Set(row, 1, 1);
            sheet.Set(row, 2, 1000);
            sheet.Set(row, 3, axis.PulsePerMm);
            row++;
        }

        row++;
        // Empty digital lists write nothing, but the row++ before each call still leaves a blank
        // gap before the next section.
        row = WriteDigitalModule(sheet, row, "DI", 0, di);
        row++;
        row = WriteDigitalModule(sheet, row, "DO", 0, doPoints);
        row++;
        row = WriteAnalogModule(sheet, row, "模拟量输入", "AD", ai);
        row++;
        row = WriteAnalogModule(sheet, row, "模拟量输出", "DA", ao);

        // The TCP section, unlike the analog ones, is omitted entirely when there are no TCP
        // channels.
        if (tcpChannels.Count > 0)
        {
            row++;
            sheet.Set(row, 0, "通信名称");
            sheet.Set(row, 1, "硬件链接方式");
            sheet.Set(row, 2, "IP");
            sheet.Set(row, 3, "Port");
            row++;
            foreach (var channel in tcpChannels)
            {
                sheet.Set(row, 0, channel.AddressKey);
                sheet.Set(row, 1, channel.OriginalName);
                sheet.Set(row, 2, channel.Host);
                sheet.Set(row, 3, channel.Port);
                row++;
            }
        }

        return sheet.Rows;
    }

    /// <summary>
    /// Returns the first free row after the section, or the unchanged row when there are no points.
    /// slot is only used in the title text, and every call passes 0.
    /// </summary>
    private static int WriteDigitalModule(
        SheetBuffer sheet,
        int row,
        string type,
        int slot,
        IReadOnlyList<ExportedDigital> points)
    {
        if (points.Count == 0)
        {
            return row;
        }

        // The title row gives start channel 0 and capacity equal to the number of flattened
        // points, e.g. three DI points give capacity 3.
        sheet.Set(row, 0, $"{type}模块{slot}｜导出｜起始通道 0｜容量 {points.Count}");
        row++;
        sheet.Set(row, 0, "模块地址");
        sheet.Set(row, 1, "线标");
        sheet.Set(row, 2, "描述");
        sheet.Set(row, 3, "信号类型");
        sheet.Set(row, 4, "有效电平");
        row++;
        foreach (var point in points)
        {
            // Both the address and the line label use the flattened index, so a second card's
            // first input shows as CH8/DI8 when the first card has eight inputs.
            sheet.Set(row, 0, "CH" + point.Index.ToString(CultureInfo.InvariantCulture));
            sheet.Set(row, 1, type + point.Index.ToString(CultureInfo.InvariantCulture));
            sheet.Set(row, 2, point.Name);
            // NC polarity writes NC with low active level; every other polarity value writes NO
            // with high active level.
            sheet.Set(row, 3, point.Polarity == SignalPolarity.Nc ? "NC" : "NO");
            sheet.Set(row, 4, point.Polarity == SignalPolarity.Nc ? "低电平" : "高电平");
            row++;
        }

        return row;
    }

    /// <summary>
    /// Unlike the digital writer, the title and header rows are always written.
    /// </summary>
    private static int WriteAnalogModule(
        SheetBuffer sheet,
        int row,
        string title,
        string prefix,
        IReadOnlyList<ExportedAnalog> points)
    {
        sheet.Set(row, 0, title);
        row++;
        sheet.Set(row, 0, "模块地址");
        sheet.Set(row, 1, "线标");
        sheet.Set(row, 2, "描述");
        row++;
        // With no points, one placeholder CH0 row with no label or description is written, and the
        // returned row follows it.
        if (points.Count == 0)
        {
            sheet.Set(row, 0, "CH0");
            return row + 1;
        }

        foreach (var point in points)
        {
            sheet.Set(row, 0, "CH" + point.Index.ToString(CultureInfo.InvariantCulture));
            // The AD and DA prefixes match the wire addresses that ToWireAddress produces for
            // analog resources on the equipment sheet.
            sheet.Set(row, 1, prefix + point.Index.ToString(CultureInfo.InvariantCulture));
            sheet.Set(row, 2, point.Name);
            row++;
        }

        return row;
    }

    /// <summary>
    /// Writes one header row, then one row per part for each module, with nested parts included. A
    /// module without parts gets a single row with blank part columns that lists all of its
    /// resources.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildEquipmentSheet(
        EquipmentOptions equipment,
        IReadOnlyList<MotionCardOptions> cards,
        IReadOnlyList<ExportedAxis> axes,
        IReadOnlyList<ExportedDigital> di,
        IReadOnlyList<ExportedDigital> doPoints,
        IReadOnlyList<ExportedAnalog> ai,
        IReadOnlyList<ExportedAnalog> ao)
    {
        var sheet = new SheetBuffer();
        sheet.Set(0, 0, "状态");
        sheet.Set(0, 1, "工站");
        sheet.Set(0, 2, "模组");
        sheet.Set(0, 3, "部件 ID");
        sheet.Set(0, 4, "部件类型");
        sheet.Set(0, 5, "部件名称");
        sheet.Set(0, 6, "模组资源");
        sheet.Set(0, 7, "端口绑定");
        sheet.Set(0, 8, "工站 Key");
        var row = 1;
        foreach (var station in equipment.Stations ?? [])
        {
            foreach (var module in station.Modules ?? [])
            {
                // Parts are visited depth-first, with each parent before its children, and each
                // carries its dotted path from the module's top-level part.
                var flattenedParts = FlattenParts(module.Parts).ToArray();
                if (flattenedParts.Length == 0)
                {
                    var moduleResources = FormatModuleResources(module, equipment, cards, axes, di, doPoints, ai, ao);
                    WriteEquipmentRow(string.Empty, string.Empty, string.Empty, moduleResources.ModuleResources, [], sheet, ref row, station, module);
                    continue;
                }

                foreach (var exportedPart in flattenedParts)
                {
                    // The dotted path lets FormatModuleResources look up that part's port list, so
                    // each part row shows its own port bindings.
                    var formatted = FormatModuleResources(module, equipment, cards, axes, di, doPoints, ai, ao, exportedPart.Path);
                    WriteEquipmentRow(
                        exportedPart.Part.Id,
                        exportedPart.Part.Type,
                        FirstNonEmpty(exportedPart.Part.DisplayName, exportedPart.Part.Id),
                        formatted.ModuleResources,
                        formatted.PortBindings,
                        sheet,
                        ref row,
                        station,
                        module);
                }
            }
        }

        return sheet.Rows;
    }

    /// <summary>
    /// Sorts each module resource into one of two lists. If the selected part has a port
    /// referencing the resource (same kind, same key ignoring case), it goes to port bindings;
    /// otherwise it goes to module resources. Example: a DigitalInput key found at flattened index
    /// 3 and named Door gives "DI: Door (DI3)", or "DI: Door [open] (DI3)" if port open references
    /// it. With no partPath, the port list is empty and everything is a module resource.
    /// </summary>
    private static (IReadOnlyList<string> ModuleResources, IReadOnlyList<string> PortBindings) FormatModuleResources(
        ModuleOptions module,
        EquipmentOptions equipment,
        IReadOnlyList<MotionCardOptions> cards,
        IReadOnlyList<ExportedAxis> axes,
        IReadOnlyList<ExportedDigital> di,
        IReadOnlyList<ExportedDigital> doPoints,
        IReadOnlyList<ExportedAnalog> ai,
        IReadOnlyList<ExportedAnalog> ao,
        string? partPath = null)
    {
        var moduleResources = new List<string>();
        var portBindings = new List<string>();
        IReadOnlyList<PartPortConfiguration> selectedPartPorts = [];
        if (!string.IsNullOrWhiteSpace(partPath))
        {
            selectedPartPorts = equipment.GetRequiredPart(partPath).Ports;
        }

        var matchedPortKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in module.HardwareResources)
        {
            if (resource.Kind == HardwareResourceKeyKind.Axis)
            {
                // When no axis matches, FirstOrDefault yields a default struct with a null Name,
                // so FirstNonEmpty falls back to the resource key.
                var axis = axes.FirstOrDefault(item => string.Equals(item.Key, resource.Key, StringComparison.OrdinalIgnoreCase));
                // Axis entries only ever go to the module-resource list and are never compared
                // with part ports.
                moduleResources.Add("Axis: " + FirstNonEmpty(axis.Name, resource.Key));
                continue;
            }

            var category = ToCategory(resource.Kind);
            var resolved = resource.Kind switch
            {
                HardwareResourceKeyKind.DigitalInput => FindResource(di, resource.Key),
                HardwareResourceKeyKind.DigitalOutput => FindResource(doPoints, resource.Key),
                HardwareResourceKeyKind.AnalogInput => FindResource(ai, resource.Key),
                HardwareResourceKeyKind.AnalogOutput => FindResource(ao, resource.Key),
                HardwareResourceKeyKind.TcpChannel => (Index: -1, Name: resource.Key),
                _ => (Index: -1, Name: resource.Key)
            };
            var wireAddress = resolved.Index >= 0 ? ToWireAddress(resource.Kind, resolved.Index) : resource.Key;
            var resourceName = FirstNonEmpty(resolved.Name, resource.Key);
            var matchingPorts = selectedPartPorts.Where(entry => SameResource(entry.Resource, resource)).ToArray();
            if (matchingPorts.Length == 0)
            {
                moduleResources.Add($"{category}: {resourceName} ({wireAddress})");
                continue;
            }

            // One binding line is written per matching port, so two ports on the same resource
            // give two lines.
            foreach (var port in matchingPorts)
            {
                portBindings.Add($"{category}: {resourceName} [{port.Key}] ({wireAddress})");
                matchedPortKeys.Add(port.Key);
            }
        }

        // Every port of the selected part must have matched some resource in this module;
        // otherwise the export throws rather than dropping the binding.
        var unmatchedBinding = selectedPartPorts.FirstOrDefault(entry => !matchedPortKeys.Contains(entry.Key));
        if (unmatchedBinding is not null)
        {
            throw new InvalidDataException(
                $"部件端口 '{partPath}.{unmatchedBinding.Key}' 未命中当前模组的 HardwareResources，无法无损导出。");
        }

        return (moduleResources, portBindings);
    }

    /// <summary>
    /// Only reached with a non-negative index, which FormatModuleResources produces only for the
    /// four digital and analog kinds.
    /// </summary>
    private static string ToWireAddress(HardwareResourceKeyKind kind, int index)
    {
        return kind switch
        {
            HardwareResourceKeyKind.DigitalInput => $"DI{index}",
            HardwareResourceKeyKind.DigitalOutput => $"DO{index}",
            HardwareResourceKeyKind.AnalogInput => $"AD{index}",
            HardwareResourceKeyKind.AnalogOutput => $"DA{index}",
            _ => throw new InvalidDataException($"不支持导出的 IO 类型 {kind}。")
        };
    }

    /// <summary>
    /// Yields each part before its children and builds paths by joining Ids with dots, e.g. a part
    /// B inside A gives path A.B.
    /// </summary>
    private static IEnumerable<(PartDecl Part, string Path)> FlattenParts(IEnumerable<PartDecl> parts, string? parent = null)
    {
        foreach (var part in parts)
        {
            var path = string.IsNullOrEmpty(parent) ? part.Id : parent + "." + part.Id;
            yield return (part, path);
            foreach (var child in FlattenParts(part.Parts, path)) yield return child;
        }
    }

    /// <summary>
    /// A port with no resource reference never matches.
    /// </summary>
    private static bool SameResource(HardwareResourceRef? left, HardwareResourceRef right)
        => left is not null && left.Kind == right.Kind && string.Equals(left.Key, right.Key, StringComparison.OrdinalIgnoreCase);

    private static string ToCategory(HardwareResourceKeyKind kind) => kind switch
    {
        HardwareResourceKeyKind.DigitalInput => "DI",
        HardwareResourceKeyKind.DigitalOutput => "DO",
        HardwareResourceKeyKind.AnalogInput => "AI",
        HardwareResourceKeyKind.AnalogOutput => "AO",
        HardwareResourceKeyKind.TcpChannel => "TCP",
        _ => "IO"
    };

    /// <summary>
    /// Reads Key, Index and Name by reflection, so it works for any of the exported record types.
    /// Keys are compared ignoring case. When there is no Index property, the list position is used.
    /// A match with no Name returns the key; no match returns (-1, key).
    /// </summary>
    private static (int Index, string Name) FindResource<T>(IReadOnlyList<T> items, string key)
    {
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var itemKey = item?.GetType().GetProperty("Key")?.GetValue(item) as string;
            if (!string.Equals(itemKey, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var index = (int?)item?.GetType().GetProperty("Index")?.GetValue(item) ?? i;
            var name = item?.GetType().GetProperty("Name")?.GetValue(item) as string;
            return (index, name ?? key);
        }

        return (-1, key);
    }

    /// <summary>
    /// Writes one header row and then one row per rule, in input order.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildSafetySheet(IReadOnlyList<BravaniaIo11ExportedMonitorRule> monitorRules)
    {
        var sheet = new SheetBuffer();
        sheet.Set(0, 0, "状态");
        sheet.Set(0, 1, "规则 ID");
        sheet.Set(0, 2, "规则名称");
        sheet.Set(0, 3, "执法方式");
        sheet.Set(0, 4, "条件组合");
        sheet.Set(0, 5, "点位");
        sheet.Set(0, 6, "逻辑判定值");
        sheet.Set(0, 7, "安全裁决");
        sheet.Set(0, 8, "报警等级");
        var row = 1;
        foreach (var rule in monitorRules)
        {
            sheet.Set(row, 0, rule.Enabled ? "启用" : "禁用");
            sheet.Set(row, 1, rule.Id);
            sheet.Set(row, 2, rule.Name);
            sheet.Set(row, 3, rule.Enforcement);
            sheet.Set(row, 4, rule.MatchMode);
            // Multiple point keys share one cell, separated by line feeds.
            sheet.Set(row, 5, string.Join("\n", rule.PointKeys));
            sheet.Set(row, 6, rule.TriggerState ? "true" : "false");
            sheet.Set(row, 7, rule.Decision);
            // A blank alarm level is written as an em dash so the cell is not left empty.
            sheet.Set(row, 8, string.IsNullOrWhiteSpace(rule.AlarmLevel) ? "—" : rule.AlarmLevel);
            row++;
        }

        return sheet.Rows;
    }

    /// <summary>
    /// Index and the default name count across all cards, while the resource key uses the
    /// card-local index. Example: card 0 with AxisCount 2 and one configured axis named X, then
    /// card 1 with AxisCount 1, gives X (0), Axis1 (1) and Axis2 (2), keyed as card0/0, card0/1 and
    /// card1/0.
    /// </summary>
    private static IReadOnlyList<ExportedAxis> FlattenAxes(IReadOnlyList<MotionCardOptions> cards)
    {
        var result = new List<ExportedAxis>();
        foreach (var card in cards)
        {
            // The larger of the declared count and the configured list length wins, so
            // unconfigured slots still appear with default values.
            var axisCount = Math.Max(card.AxisCount, card.Axis?.Count ?? 0);
            for (var i = 0; i < axisCount; i++)
            {
                var options = i < (card.Axis?.Count ?? 0) ? card.Axis![i] : null;
                var name = string.IsNullOrWhiteSpace(options?.Name) ? "Axis" + result.Count.ToString(CultureInfo.InvariantCulture) : options!.Name!;
                // A missing or non-positive PulsePerMm becomes 1000; a null options object makes
                // the lifted comparison false.
                result.Add(new ExportedAxis(result.Count, HardwareResourceKeys.Axis(card.CardId, i), name, options?.PulsePerMm > 0 ? options.PulsePerMm : 1000));
            }
        }

        return result;
    }

    private static IReadOnlyList<ExportedAxis> EnsureAtLeastOneAxis(IReadOnlyList<ExportedAxis> axes)
    {
        return axes.Count > 0
            ? axes
            : [new ExportedAxis(0, HardwareResourceKeys.Axis(0, 0), "Axis0", 1000)];
    }

    /// <summary>
    /// Follows the same numbering as FlattenAxes: the index and the default CH name count across
    /// all cards, and the key uses the card-local channel number. Unconfigured channels default to
    /// NC polarity.
    /// </summary>
    private static IReadOnlyList<ExportedDigital> FlattenDigital(
        IReadOnlyList<MotionCardOptions> cards,
        string ioType,
        Func<MotionCardOptions, (int Count, IReadOnlyList<MotionIoChannelOptions> Channels)> selector)
    {
        var result = new List<ExportedDigital>();
        foreach (var card in cards)
        {
            var (count, configured) = selector(card);
            var max = Math.Max(count, configured.Count);
            for (var i = 0; i < max; i++)
            {
                var item = i < configured.Count ? configured[i] : null;
                result.Add(new ExportedDigital(
                    result.Count,
                    HardwareResourceKeys.Io(ioType, card.CardId, i),
                    FirstNonEmpty(item?.Name, "CH" + result.Count.ToString(CultureInfo.InvariantCulture)),
                    item?.Polarity ?? SignalPolarity.Nc));
            }
        }

        return result;
    }

    /// <summary>
    /// Same expansion as FlattenDigital but without polarity. For example, AdCount 4 with two
    /// configured channels yields four entries, the last two named from their flattened index.
    /// </summary>
    private static IReadOnlyList<ExportedAnalog> FlattenAnalog(
        IReadOnlyList<MotionCardOptions> cards,
        string ioType,
        Func<MotionCardOptions, (int Count, IReadOnlyList<MotionAnalogChannelOptions> Channels)> selector)
    {
        var result = new List<ExportedAnalog>();
        foreach (var card in cards)
        {
            var (count, configured) = selector(card);
            var max = Math.Max(count, configured.Count);
            for (var i = 0; i < max; i++)
            {
                var item = i < configured.Count ? configured[i] : null;
                result.Add(new ExportedAnalog(
                    result.Count,
                    HardwareResourceKeys.Io(ioType, card.CardId, i),
                    FirstNonEmpty(item?.Name, "CH" + result.Count.ToString(CultureInfo.InvariantCulture))));
            }
        }

        return result;
    }

    /// <summary>
    /// Non-TCP channels are skipped and do not consume a number, so TCP address keys are
    /// consecutive (TCP0, TCP1, …).
    /// </summary>
    private static IReadOnlyList<ExportedTcpChannel> FlattenTcpChannels(CommOptions comm)
    {
        var result = new List<ExportedTcpChannel>();
        foreach (var channel in comm?.Channels ?? [])
        {
            if (!IsTcpChannel(channel))
            {
                continue;
            }

            var endpoint = ParseTcpEndpoint(channel);
            result.Add(new ExportedTcpChannel("TCP" + result.Count.ToString(CultureInfo.InvariantCulture), FirstNonEmpty(channel.Name, "TCP"), endpoint.Host, endpoint.Port));
        }

        return result;
    }

    private static bool IsTcpChannel(CommChannelDef channel)
    {
        if (channel.Metadata is not null
            && channel.Metadata.TryGetValue("ProtocolType", out var protocolType)
            && protocolType.Contains("Tcp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return channel.ConnectionString?.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static (string Host, int Port) ParseTcpEndpoint(CommChannelDef channel)
    {
        if (channel.Metadata is not null)
        {
            channel.Metadata.TryGetValue("Host", out var host);
            channel.Metadata.TryGetValue("Port", out var portText);
            if (!string.IsNullOrWhiteSpace(host) && int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var metadataPort) && metadataPort > 0)
            {
                return (host, metadataPort);
            }
        }

        var candidate = channel.ConnectionString?.Trim() ?? string.Empty;
        if (!candidate.Contains("://", StringComparison.Ordinal))
        {
            candidate = "tcp://" + candidate;
        }

        // A tcp URI with no explicit port reports -1, which fails this check and falls through to
        // the default endpoint.
        if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host) && uri.Port > 0)
        {
            return (uri.Host, uri.Port);
        }

        return ("127.0.0.1", 502);
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, e.g. ("  ", " A ") gives
    /// "A". It returns an empty string when none qualify.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Writes one data row and advances the caller's row counter through ref. Empty resource or
    /// binding lists are shown as an em dash, and several entries are joined with the platform
    /// newline within one cell.
    /// </summary>
    private static void WriteEquipmentRow(
        string partId,
        string partType,
        string partName,
        IReadOnlyList<string> moduleResources,
        IReadOnlyList<string> portBindings,
        SheetBuffer sheet,
        ref int row,
        StationOptions station,
        ModuleOptions module)
    {
        sheet.Set(row, 0, "数据");
        sheet.Set(row, 1, FirstNonEmpty(station.Name, station.Key));
        sheet.Set(row, 2, FirstNonEmpty(module.Name, module.Key));
        sheet.Set(row, 3, partId);
        sheet.Set(row, 4, partType);
        sheet.Set(row, 5, partName);
        sheet.Set(row, 6, moduleResources.Count == 0 ? "—" : string.Join(Environment.NewLine, moduleResources));
        sheet.Set(row, 7, portBindings.Count == 0 ? "—" : string.Join(Environment.NewLine, portBindings));
        // Unlike the station-name column, this column holds the raw station key without a name
        // fallback.
        sheet.Set(row, 8, station.Key);
        row++;
    }

    /// <summary>
    /// Collects sparse cell writes and turns them into the row dictionaries MiniExcel expects,
    /// keyed by column letters A, B, C….
    /// </summary>
    private sealed class SheetBuffer
    {
        private readonly List<Dictionary<string, object?>> _rows = [];

        /// <summary>
        /// Each read builds a new padded copy of the rows.
        /// </summary>
        public List<Dictionary<string, object?>> Rows => Materialize();

        public void Set(int row, int column, object? value)
        {
            // Writing past the end appends empty rows, so skipped rows become blank lines in the
            // output.
            while (_rows.Count <= row)
            {
                _rows.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase));
            }

            _rows[row][ColumnName(column)] = value;
        }

        /// <summary>
        /// Pads every row to the widest column used in the sheet (at least one), filling missing
        /// cells with empty strings. This gives all rows the same keys in the same order.
        /// </summary>
        private List<Dictionary<string, object?>> Materialize()
        {
            var maxColumns = 1;
            foreach (var row in _rows)
            {
                foreach (var key in row.Keys)
                {
                    maxColumns = Math.Max(maxColumns, ColumnIndex(key) + 1);
                }
            }

            var result = new List<Dictionary<string, object?>>(_rows.Count);
            foreach (var row in _rows)
            {
                var normalized = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var column = 0; column < maxColumns; column++)
                {
                    var name = ColumnName(column);
                    normalized[name] = row.TryGetValue(name, out var value) ? value : string.Empty;
                }

                result.Add(normalized);
            }

            return result;
        }

        /// <summary>
        /// Converts letters back to a zero-based index, e.g. AA gives 1×26+1−1 = 26.
        /// </summary>
        private static int ColumnIndex(string column)
        {
            var value = 0;
            foreach (var ch in column)
            {
                value = value * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            }

            return value - 1;
        }

        /// <summary>
        /// Bijective base-26 conversion: 0 gives A and 25 gives Z. For 26, value 27 becomes 26,
        /// yielding A with 1 left, then 0 yielding A again, so the result is AA.
        /// </summary>
        private static string ColumnName(int index)
        {
            var value = index + 1;
            var name = string.Empty;
            while (value > 0)
            {
                value--;
                name = (char)('A' + value % 26) + name;
                value /= 26;
            }

            return name;
        }
    }

    /// <summary>
    /// Index is the position across all cards and Key is the hardware key built from the card-local
    /// index; FindResource reads these by property name.
    /// </summary>
    private readonly record struct ExportedAxis(int Index, string Key, string Name, double PulsePerMm);
    private readonly record struct ExportedDigital(int Index, string Key, string Name, SignalPolarity Polarity);
    private readonly record struct ExportedAnalog(int Index, string Key, string Name);
    /// <summary>
    /// AddressKey is the sequential TCPn label and OriginalName is the channel's configured name,
    /// or TCP when it has none.
    /// </summary>
    private readonly record struct ExportedTcpChannel(string AddressKey, string OriginalName, string Host, int Port);
}
