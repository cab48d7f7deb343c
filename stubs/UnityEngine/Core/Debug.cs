// Stand-in for the Unity engine (UnityEngine.Debug): logging to the console; drawing calls do nothing.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static bool isDebugBuild => true;

        public static ILogger unityLogger { get; } = new Logger();

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// Context is ignored in each overload taking one; Unity uses it to highlight the object in
        /// the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void LogAssertion(object message) => Write(LogType.Assert, message);

        public static void Assert(bool condition)
        {
            if (!condition) Write(LogType.Assert, "Assertion failed");
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write(LogType.Assert, message);
        }

        public static void Assert(bool condition, string message, Object context) => Assert(condition, message);

        public static void AssertFormat(bool condition, string format, params object[] args)
        {
            if (!condition) Write(LogType.Assert, string.Format(format, args));
        }

        /// <summary>
        /// Empty: Unity draws these in the Scene view, and Break pauses the Editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }

        internal static void Write(LogType type, object message)
        {
            // Only logEnabled is checked; Unity's logger also drops messages its filterLogType
            // excludes, and handlers here get an empty stack trace where Unity passes one.
            if (!unityLogger.logEnabled) return;
            string text = message is Exception e ? e.ToString() : message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "" : type + ": ";
            lock (typeof(Debug))
            {
                if (type == LogType.Log) Console.Out.WriteLine(prefix + text);
                else Console.Error.WriteLine(prefix + text);
            }
            Application.RaiseLog(text, "", type);
        }
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        void Log(LogType logType, object message);
    }

    public class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public void Log(LogType logType, object message) => Debug.Write(logType, message);
    }
}
