// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

public interface IVariableEditor
{
    void RegisterPrefix(string prefix, string ownerId);
    /// <summary>The current value of a variable; null when the path is not registered.</summary>
    VariableValue? Get(string path);
    void Set(string path, object? value, WriteOrigin origin);
    void Register(VariableDef definition);
}
