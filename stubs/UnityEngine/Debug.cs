// Stand-in for UnityEngine.Debug (Unity engine): the log goes to standard output.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write(null, message);
        /// <summary>
        /// The context is ignored here; Unity uses it to highlight that object when the log entry
        /// is selected.
        /// </summary>
        public static void Log(object message, Object context) => Write(null, message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);

        private static void Write(string prefix, object message)
        {
            lock (typeof(Debug)) System.Console.Out.WriteLine(prefix + (message?.ToString() ?? "Null"));
        }
    }
}
