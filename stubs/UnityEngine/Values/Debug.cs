// Stand-in for the Unity engine (UnityEngine.Debug / LogType): logs to stdout (errors also to stderr) and raises Application's log events.
using System;

namespace UnityEngine
{
    /// <summary>Kind of a log message.</summary>
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    /// <summary>Console logging as Unity's Debug class.</summary>
    public static class Debug
    {
        private static readonly object Gate = new object();

        /// <summary>Errors and exceptions logged since start or the last <see cref="ResetCounts"/>.</summary>
        public static int ErrorCount;

        /// <summary>Warnings logged since start or the last <see cref="ResetCounts"/>.</summary>
        public static int WarningCount;

        /// <summary>
        /// Fixed to true in this stub, while Unity reports whether the player is a development
        /// build, which is true in the editor.
        /// </summary>
        public static bool isDebugBuild => true;

        /// <summary>Clears <see cref="ErrorCount"/> and <see cref="WarningCount"/>.</summary>
        public static void ResetCounts()
        {
            ErrorCount = 0;
            WarningCount = 0;
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        /// <summary>
        /// The context object is dropped in this stub, unlike Unity, which hands it on with the
        /// message so the editor can highlight that object.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.GetType().Name + ": " + exception?.Message, exception?.StackTrace);
        public static void LogException(Exception exception, Object context) => LogException(exception);

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Write(LogType.Assert, "Assertion failed", null);
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Write(LogType.Assert, message, null);
            }
        }

        /// <summary>No renderer: the line is not drawn.</summary>
        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest)
        {
        }

        /// <summary>
        /// The DrawRay overloads are also empty, while Unity draws the ray in the Scene view.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (Gate)
            {
                switch (type)
                {
                    case LogType.Error:
                    case LogType.Exception:
                    case LogType.Assert:
                        ErrorCount++;
                        Console.Out.WriteLine((type == LogType.Exception ? "[Exception] " : "[Error] ") + text);
                        Console.Error.WriteLine(text);
                        if (!string.IsNullOrEmpty(stackTrace))
                        {
                            Console.Error.WriteLine(stackTrace);
                        }
                        break;
                    case LogType.Warning:
                        WarningCount++;
                        Console.Out.WriteLine("[Warning] " + text);
                        break;
                    default:
                        Console.Out.WriteLine(text);
                        break;
                }
            }
            Application.RaiseLog(text, stackTrace ?? string.Empty, type);
        }
    }
}
