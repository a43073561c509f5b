// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Core.Models;

namespace BRAVANIA.Core.Abstractions;

public interface IAlarmSystem
{
    void Raise(AlarmRaiseRequest request);
    void Clear(string alarmId, AlarmOperationContext context);
}

/// <summary>Communication channel handle (marker: a part port of this type is a TCP channel).</summary>
public interface ICommChannel;

public interface IJsonStore
{
    /// <summary>Reads a JSON file; null/default for a missing or unreadable file.</summary>
    T? ReadOrDefault<T>(string path);
    void WriteAtomic<T>(string path, T value);
}

public interface ILogService
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}

public interface IStoragePathService
{
    string GetStatePath(string folder, string fileName);
}
