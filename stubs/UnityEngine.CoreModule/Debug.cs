// Stand-in for UnityEngine.Debug: log lines go to stderr.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        /// <summary>
        /// Unity adds no such prefix; here it marks the severity.
        /// </summary>
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace);

        private static void Write(string prefix, object message)
        {
            Console.Error.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
        }
    }
}
