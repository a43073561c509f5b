// Stand-in for the BRAVANIA platform's SystemProfile and PlatformCapability snapshot providers.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK.Behavior;

namespace BRAVANIA.Host;

/// <summary>Machine type plus operating system and runtime: changes when the machine or the platform it runs on changes.</summary>
public sealed class SystemProfileSnapshotProvider(IActiveMachineDefinition definition) : IConfigurationSnapshotProvider
{
    public ConfigurationSnapshotDomain Domain => ConfigurationSnapshotDomain.SystemProfile;

    public ConfigurationSnapshotCandidate Capture() => SnapshotContent.Candidate(Domain, string.Join("\n",
        (definition.Capture().MachineType ?? string.Empty).Trim(), RuntimeInformation.OSDescription,
        RuntimeInformation.OSArchitecture, RuntimeInformation.FrameworkDescription));
}

/// <summary>The registered part types, sorted: changes when a plug-in adds or drops a part type.</summary>
public sealed class PlatformCapabilitySnapshotProvider(PartTypeRegistry partTypes) : IConfigurationSnapshotProvider
{
    public ConfigurationSnapshotDomain Domain => ConfigurationSnapshotDomain.PlatformCapability;

    public ConfigurationSnapshotCandidate Capture() => SnapshotContent.Candidate(Domain,
        string.Join("\n", partTypes.TypeKeys.Select(key => key.ToUpperInvariant()).Order(StringComparer.Ordinal)));
}

internal static class SnapshotContent
{
    public static ConfigurationSnapshotCandidate Candidate(ConfigurationSnapshotDomain domain, string content)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
        return new ConfigurationSnapshotCandidate(new ConfigurationSnapshotRef(domain, hash, hash, "1.0"), []);
    }
}
