/*
 * Builds an isolated service provider for each test. The platform and the plug-in assembly are
 * registered against machine and flow files in a fresh temporary folder, copied from the
 * repository's example folder and optionally edited first. Tests resolve services through Get and
 * call StartAsync when runtime participants must initialize. Restart creates a second host over
 * the same folder, which reuses the files and state written so far instead of copying fresh ones.
 */
using System.Text.Json.Nodes;
using BRAVANIA.Core.Hardware;
using BRAVANIA.Host;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Equipment.Services;

namespace Plugin.Platform.Equipment.Tests;

/// <summary>
/// Composes the plug-in with the platform stand-ins as the example host does, on a copy of
/// example/machine.json and example/flows.json in a fresh folder.
/// </summary>
internal sealed class TestHost : IDisposable
{
    /// <summary>
    /// Found once per test run by walking up from the output folder.
    /// </summary>
    private static readonly string ExampleFolder = FindExampleFolder();
    private readonly ServiceProvider _provider;

    public TestHost(Action<JsonNode>? editMachine = null, Action<JsonNode>? editFlows = null, string? folder = null, Action<IServiceCollection>? configure = null)
    {
        // Restart passes the existing folder, so the copy step is skipped and the edited files and
        // stored state stay as they are.
        Folder = folder ?? Directory.CreateTempSubdirectory("equipment-test-").FullName;
        MachinePath = Path.Combine(Folder, "machine.json");
        FlowsPath = Path.Combine(Folder, "flows.json");
        if (folder is null)
        {
            WriteEdited(Path.Combine(ExampleFolder, "machine.json"), MachinePath, editMachine);
            WriteEdited(Path.Combine(ExampleFolder, "flows.json"), FlowsPath, editFlows);
        }
        var services = new ServiceCollection();
        services.AddBravaniaPlatform(MachinePath, FlowsPath, Path.Combine(Folder, "state"));
        services.AddPlugin(typeof(EquipmentRuntime).Assembly);
        // configure runs after the plug-in registrations, so tests can remove or add services such
        // as snapshot providers, handlers and MachineDefs.
        configure?.Invoke(services);
        // Endpoint factory that resolves a hardware key through SimEndpointRegistry, returning
        // null when the registry cannot create it.
        services.AddSingleton<Func<HardwareResourceKeyKind, string, object?>>(sp =>
            (kind, name) => sp.GetRequiredService<SimEndpointRegistry>().TryCreate(kind, name, out var endpoint) ? endpoint : null);
        _provider = services.BuildServiceProvider();
    }

    public string Folder { get; }
    public string MachinePath { get; }
    public string FlowsPath { get; }

    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    public IEnumerable<T> GetAll<T>() => _provider.GetServices<T>();

    /// <summary>Runs every runtime participant's initialization and start, as the platform does.</summary>
    public async Task StartAsync()
    {
        // Participants are handled one at a time in registration order, each initialized and then
        // started before the next.
        foreach (var participant in GetAll<IBravaniaRuntimeParticipant>())
        {
            await participant.InitializeAsync(CancellationToken.None);
            await participant.StartAsync(CancellationToken.None);
        }
    }

    /// <summary>A second host on the same folder, as after a restart of the process.</summary>
    public TestHost Restart() => new(folder: Folder);

    /// <summary>
    /// Disposing the provider disposes the services it created; the temporary folder stays on disk.
    /// </summary>
    public void Dispose() => _provider.Dispose();

    private static void WriteEdited(string source, string target, Action<JsonNode>? edit)
    {
        var node = JsonNode.Parse(File.ReadAllText(source))!;
        edit?.Invoke(node);
        File.WriteAllText(target, node.ToJsonString());
    }

    /// <summary>
    /// Walks up from AppContext.BaseDirectory to the first directory containing
    /// example/machine.json, and throws once it passes the root.
    /// </summary>
    private static string FindExampleFolder()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "example", "machine.json");
            if (File.Exists(candidate)) return Path.GetDirectoryName(candidate)!;
        }
        throw new InvalidOperationException("example/machine.json not found above " + AppContext.BaseDirectory);
    }
}
