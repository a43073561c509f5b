/*
 * Builds a sorted list of hardware endpoint options for one category from a machine definition.
 * The category is trimmed and upper-cased: "TCP" reads communication channels, and anything else
 * reads motion cards, where only AXIS, DI, DO, AI and AO add entries. Motion channels are numbered
 * globally across cards in card order, and their Key and Name are read by reflection. TCP entries
 * carry a host and port taken from channel metadata or from the connection string, and the result
 * is ordered by global index, then by key.
 */
using System.Globalization;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Cfg.Options;
using BRAVANIA.Machine.Configuration;

namespace Plugin.Platform.Equipment.Engineering;

internal static class HardwareEndpointCatalog
{
    public static IReadOnlyList<HardwareEndpointOption> Build(MachineDefinition definition, string category)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Normalize turns a null category into an empty string, which goes down the motion path
        // and matches no category, so the result is empty.
        var normalized = Normalize(category);
        var result = new List<HardwareEndpointOption>();
        if (normalized == "TCP")
            AddTcp(result, definition.Communication);
        else
            AddMotion(result, definition.Motion, normalized);
        // TCP entries have no GlobalIndex and sort as int.MaxValue, so within TCP the key alone
        // decides the order, without regard to case.
        return result
            .OrderBy(item => item.GlobalIndex ?? int.MaxValue)
            .ThenBy(item => item.ResourceKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static void AddMotion(ICollection<HardwareEndpointOption> result, MotionConfig motion, string category)
    {
        // Each category has its own counter, and the matching one is passed by ref so numbering
        // continues from one card to the next.
        var axisIndex = 0;
        var inputIndex = 0;
        var outputIndex = 0;
        var analogInputIndex = 0;
        var analogOutputIndex = 0;
        // Card order sets global numbering: if card A has 4 DI channels and card B has 2, B's
        // channels get local indexes 0 and 1 and global indexes 4 and 5.
        foreach (var card in motion.Cards ?? [])
        {
            if (category == "AXIS") AddChannels(result, category, card.Key, card.Name, card.Axis, ref axisIndex);
            else if (category == "DI") AddChannels(result, category, card.Key, card.Name, card.Di, ref inputIndex);
            else if (category == "DO") AddChannels(result, category, card.Key, card.Name, card.Do, ref outputIndex);
            else if (category == "AI") AddChannels(result, category, card.Key, card.Name, card.Ai, ref analogInputIndex);
            else if (category == "AO") AddChannels(result, category, card.Key, card.Name, card.Ao, ref analogOutputIndex);
        }
    }

    private static void AddChannels<T>(
        ICollection<HardwareEndpointOption> result,
        string category,
        string cardKey,
        string cardName,
        IReadOnlyList<T>? channels,
        ref int globalIndex)
    {
        if (channels is null) return;
        // globalIndex advances in the loop header, so a channel skipped for a blank key still uses
        // up its number and later channels keep their positional index.
        for (var localIndex = 0; localIndex < channels.Count; localIndex++, globalIndex++)
        {
            var channel = channels[localIndex];
            // The property names come from MotionAxisOptions but are looked up on the runtime
            // type, so any channel type with a string Key or Name property works; a missing or
            // non-string property reads as empty.
            var key = ReadString(channel, nameof(MotionAxisOptions.Key));
            if (string.IsNullOrWhiteSpace(key)) continue;
            result.Add(new HardwareEndpointOption
            {
                Category = category,
                ResourceKey = key.Trim(),
                DisplayName = FirstNonEmpty(ReadString(channel, nameof(MotionAxisOptions.Name)), key),
                CardKey = cardKey,
                CardDisplayName = cardName,
                LocalIndex = localIndex,
                GlobalIndex = globalIndex,
            });
        }
    }

    private static void AddTcp(ICollection<HardwareEndpointOption> result, CommOptions options)
    {
        foreach (var channel in options.Channels ?? [])
        {
            if (string.IsNullOrWhiteSpace(channel.Key)) continue;
            TryGetTcpAddress(channel, out var host, out var port);
            result.Add(new HardwareEndpointOption
            {
                Category = "TCP",
                ResourceKey = channel.Key.Trim(),
                DisplayName = FirstNonEmpty(channel.Name, channel.Key),
                ConnectionAddress = host,
                ConnectionPort = port > 0 ? port : null,
            });
        }
    }

    private static void TryGetTcpAddress(CommChannelDef channel, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        if (channel.Metadata is not null)
        {
            // Metadata Host and Port take precedence; the connection string is parsed only when no
            // host came from metadata, and gives the port only when metadata gave none.
            if (channel.Metadata.TryGetValue("Host", out var configuredHost)) host = configuredHost ?? string.Empty;
            channel.Metadata.TryGetValue("Port", out var configuredPort);
            // When Port is absent or not an integer, TryParse leaves port at 0, which lets the
            // connection string supply it.
            int.TryParse(configuredPort ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
        }

        var raw = channel.ConnectionString?.Trim() ?? string.Empty;
        if (host.Length == 0 && raw.Length > 0)
        {
            if (!raw.Contains("://", StringComparison.Ordinal)) raw = "tcp://" + raw;
            if (Uri.TryCreate(raw, UriKind.Absolute, out var uri)) { host = uri.Host; if (port <= 0) port = uri.Port; }
        }
    }

    private static string ReadString<T>(T item, string propertyName)
        => item?.GetType().GetProperty(propertyName)?.GetValue(item) as string ?? string.Empty;

    private static string Normalize(string category) => category?.Trim().ToUpperInvariant() ?? string.Empty;

    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
