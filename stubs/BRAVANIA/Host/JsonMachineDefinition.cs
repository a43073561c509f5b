// Stand-in for the BRAVANIA platform's machine definition service: the active machine file, read from and written to JSON.
using System.Security.Cryptography;
using System.Text.Json;
using BRAVANIA.Machine.Configuration;

namespace BRAVANIA.Host;

public sealed class JsonMachineDefinition : IActiveMachineDefinition, IMachineDocument
{
    private readonly object _gate = new();
    private MachineDefinition _definition;
    private MachineDefinitionVersion _version;
    private readonly string _path;

    public JsonMachineDefinition(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = Path.GetFullPath(path);
        (_definition, _version) = Load(_path);
    }

    public MachineDefinitionVersion Version { get { lock (_gate) return _version; } }

    public MachineDefinition Capture() { lock (_gate) return Copy(_definition); }

    public MachineEditSnapshot BeginEdit() => new(Capture());

    /// <summary>Writes the edited definition (unknown sections included) through a temp file, then reloads it.</summary>
    public void Save(MachineEditSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(snapshot.Definition);
        lock (_gate)
        {
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(snapshot.Definition, MachineDefinition.JsonOptions));
            File.Move(temp, _path, overwrite: true);
            (_definition, _version) = Load(_path);
        }
    }

    private static (MachineDefinition, MachineDefinitionVersion) Load(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException($"Machine definition file not found: {path}", path);
        var bytes = File.ReadAllBytes(path);
        MachineDefinition? definition;
        try { definition = JsonSerializer.Deserialize<MachineDefinition>(bytes, MachineDefinition.JsonOptions); }
        catch (JsonException ex) { throw new InvalidDataException($"Machine definition file {path} is not valid JSON: {ex.Message}", ex); }
        if (definition is null) throw new InvalidDataException($"Machine definition file {path} holds no definition object.");
        return (definition, new MachineDefinitionVersion(Convert.ToHexString(SHA256.HashData(bytes))));
    }

    private static MachineDefinition Copy(MachineDefinition definition)
        => JsonSerializer.Deserialize<MachineDefinition>(
            JsonSerializer.SerializeToUtf8Bytes(definition, MachineDefinition.JsonOptions), MachineDefinition.JsonOptions)!;
}
