// Stand-in for a BRAVANIA platform service (state folder) used by the example host and the tests.
using BRAVANIA.Core.Abstractions;

namespace BRAVANIA.Host;

/// <summary>State files live in {stateRoot}/{folder}/{fileName}; the folder is created on demand.</summary>
public sealed class StatePathService(string stateRoot) : IStoragePathService
{
    public string GetStatePath(string folder, string fileName)
    {
        var directory = Path.Combine(stateRoot, folder);
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, fileName);
    }
}
