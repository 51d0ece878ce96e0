// Replacement of the SDK's trace: every log line goes to standard output.
using System;

namespace Zentevik.GALNENIA.SpeechExec
{
    public static class Trace
    {
        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
        }

        public static void Log(string message) => Write("Info", message);

        public static void LogUsage(string message) => Write("Usage", message);

        public static void LogC(string message, string method = null) => Write("Info", method == null ? message : $"{method}: {message}");

        public static void LogDebug(object message, string method = null) => Write("Debug", method == null ? $"{message}" : $"{message}.{method}");

        public static void LogEnter(string className, string method, string format = null, params object[] args) =>
            Write("Enter", $"{className}.{method}" + (format == null ? "" : " " + string.Format(format, args)));

        public static void LogEnterC(string nameSpace, string className, string method) => LogEnter(className, method);

        public static void LogReturn(string className, string method) => Write("Return", $"{className}.{method}");

        public static void LogCBegin(string method) => Write("Begin", method);

        public static void LogCEnd(string method) => Write("End", method);

        public static void LogError(Exception exception) => LogError(null, exception);

        public static void LogError(string message, Exception exception) => Write("Error", $"{message} {exception}".Trim());

        public static void LogErrorC(Exception exception, string method) => LogError(method + ":", exception);
    }
}
