// Stand-in for BepInEx's logging: a named log source that prints to the console and raises an event.
using System;

namespace BepInEx.Logging;

public enum LogLevel { Error, Warning, Info }

public class LogEventArgs(object data, LogLevel level) : EventArgs
{
    public object Data { get; } = data;
    public LogLevel Level { get; } = level;
}

public class ManualLogSource(string sourceName)
{
    public string SourceName { get; } = sourceName;

    public event EventHandler<LogEventArgs> LogEvent;

    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);

    private void Log(LogLevel level, object data)
    {
        Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        LogEvent?.Invoke(this, new LogEventArgs(data, level));
    }
}
