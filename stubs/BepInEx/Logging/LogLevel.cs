// Stand-in for BepInEx.Logging.LogLevel and LogEventArgs: the level flags of a log line and the
// event data a log source raises.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>The line as the listeners write it: "[Info   :ArmorSet] text".</summary>
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
    }
}
