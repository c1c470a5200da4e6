// Stand-in for BepInEx's log listeners: ILogListener, the console listener and the disk listener
// that writes BepInEx/LogOutput.log.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Console.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }

    /// <summary>Writes every line to a file, started afresh when the listener is made.</summary>
    public class DiskLogListener : ILogListener
    {
        private readonly object _lock = new object();
        private StreamWriter _writer;

        public DiskLogListener(string path)
        {
            // Shared for reading, so the log can be read while the game runs.
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_lock) _writer?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
