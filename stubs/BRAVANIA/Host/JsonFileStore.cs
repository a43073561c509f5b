// Stand-in for a BRAVANIA platform service (JSON state files) used by the example host and the tests.
using System.Text.Json;
using System.Text.Json.Serialization;
using BRAVANIA.Core.Abstractions;

namespace BRAVANIA.Host;

/// <summary>System.Text.Json file store: atomic writes (temp file + move), null for a missing or unreadable file.</summary>
public sealed class JsonFileStore : IJsonStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public T? ReadOrDefault<T>(string path)
    {
        if (!File.Exists(path)) return default;
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, Options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            return default;
        }
    }

    public void WriteAtomic<T>(string path, T value)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = File.Create(temp))
                JsonSerializer.Serialize(stream, value, Options);
            File.Move(temp, full, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
