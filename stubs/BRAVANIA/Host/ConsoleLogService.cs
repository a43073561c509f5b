// Stand-in for a BRAVANIA platform service (console log) used by the example host and the tests.
using BRAVANIA.Core.Abstractions;

namespace BRAVANIA.Host;

/// <summary>Writes "[LEVEL] message" lines to standard output.</summary>
public sealed class ConsoleLogService : ILogService
{
    public void Debug(string message) => Write("DEBUG", message, null);
    public void Info(string message) => Write("INFO", message, null);
    public void Warn(string message) => Write("WARN", message, null);
    public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
        => Console.Out.WriteLine(exception is null ? $"[{level}] {message}" : $"[{level}] {message} ({exception.GetType().Name}: {exception.Message})");
}
