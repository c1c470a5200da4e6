// Stand-in for BepInEx.Logging.ManualLogSource: a named source that raises LogEvent for each line.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx's class, this one has no LogFatal, LogMessage, LogDebug or Dispose.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
