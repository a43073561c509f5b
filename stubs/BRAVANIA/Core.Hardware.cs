// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using System.Globalization;
using System.Text.RegularExpressions;

namespace BRAVANIA.Core.Hardware;

public enum HardwareResourceKeyKind { Unknown, DigitalInput, DigitalOutput, AnalogInput, AnalogOutput, Axis, TcpChannel, Slave, Var }

/// <summary>Parts of a parsed key: card channels carry CardId/Index, named resources carry Name.</summary>
public readonly record struct HardwareResourceKeyInfo(HardwareResourceKeyKind Kind, int? CardId, int? Index, string? Name);

/// <summary>A port's bound resource (kind + canonical key).</summary>
public sealed class HardwareResourceRef
{
    public HardwareResourceKeyKind Kind { get; init; }
    public string Key { get; init; } = "";
}

/// <summary>Builds and parses canonical keys: ivk:Card{c}:DI|DO|AI|AO{i}, ivk:Card{c}:Axis{i}, ivk:Tcp:{key}, ivk:Slave:{name}, ivk:Var:{path}.</summary>
public static class HardwareResourceKeys
{
    private static readonly Regex CardKey = new(@"^ivk:Card(\d+):(DI|DO|AI|AO|Axis)(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex NamedKey = new(@"^ivk:(Tcp|Slave|Var):(\S.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Io(string ioType, int cardId, int channel) => $"ivk:Card{cardId}:{ioType.ToUpperInvariant()}{channel}";

    public static string Axis(int cardId, int axisIndex) => $"ivk:Card{cardId}:Axis{axisIndex}";

    public static bool IsCanonical(string key) => TryParse(key, out _);

    public static bool TryParse(string key, out HardwareResourceKeyInfo info)
    {
        info = default;
        if (string.IsNullOrEmpty(key)) return false;
        var m = CardKey.Match(key);
        if (m.Success)
        {
            var kind = m.Groups[2].Value.ToUpperInvariant() switch
            {
                "DI" => HardwareResourceKeyKind.DigitalInput,
                "DO" => HardwareResourceKeyKind.DigitalOutput,
                "AI" => HardwareResourceKeyKind.AnalogInput,
                "AO" => HardwareResourceKeyKind.AnalogOutput,
                _ => HardwareResourceKeyKind.Axis
            };
            if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var card) ||
                !int.TryParse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index)) return false;
            info = new HardwareResourceKeyInfo(kind, card, index, null);
            return true;
        }
        m = NamedKey.Match(key);
        if (!m.Success) return false;
        var named = m.Groups[1].Value.ToUpperInvariant() switch
        {
            "TCP" => HardwareResourceKeyKind.TcpChannel,
            "SLAVE" => HardwareResourceKeyKind.Slave,
            _ => HardwareResourceKeyKind.Var
        };
        info = new HardwareResourceKeyInfo(named, null, null, m.Groups[2].Value);
        return true;
    }
}
