using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps the session's log messages for the in-app console: the newest <see cref="maxEntries"/>,
/// with a message repeated back to back folded into one entry.
/// </summary>
public class ConsoleLogBuffer : MonoBehaviour
{
    /// <summary>One logged message.</summary>
    public class Entry
    {
        public string message;
        public string stackTrace;
        public LogType type;
        /// <summary>Local time of the first occurrence, "HH:mm:ss".</summary>
        public string time;
        /// <summary>How many more times it came right after itself.</summary>
        public int repeats;
    }

    [Tooltip("Oldest messages are dropped beyond this many.")]
    public int maxEntries = 1000;

    public int errorCount { get; private set; }
    public int warningCount { get; private set; }
    public int infoCount { get; private set; }
    /// <summary>Messages dropped because the buffer was full.</summary>
    public int droppedCount { get; private set; }
    /// <summary>Changes whenever the contents change, so a view can skip redraws.</summary>
    public int version { get; private set; }

    private readonly List<Entry> entries = new List<Entry>();
    private readonly object gate = new object();

    void OnEnable()
    {
        Application.logMessageReceivedThreaded += OnLog;
    }

    void OnDisable()
    {
        Application.logMessageReceivedThreaded -= OnLog;
    }

    public static bool IsError(LogType type)
    {
        return type == LogType.Error || type == LogType.Exception || type == LogType.Assert;
    }

    void OnLog(string message, string stackTrace, LogType type)
    {
        lock (gate)
        {
            if (IsError(type)) errorCount++;
            else if (type == LogType.Warning) warningCount++;
            else infoCount++;
            Entry last = entries.Count > 0 ? entries[entries.Count - 1] : null;
            if (last != null && last.type == type && last.message == message) last.repeats++;
            else
            {
                entries.Add(new Entry { message = message, stackTrace = stackTrace, type = type, time = DateTime.Now.ToString("HH:mm:ss") });
                if (entries.Count > maxEntries)
                {
                    entries.RemoveAt(0);
                    droppedCount++;
                }
            }
            version++;
        }
    }

    public int Count()
    {
        lock (gate) return entries.Count;
    }

    /// <summary>A copy of the entries, oldest first.</summary>
    public List<Entry> Snapshot()
    {
        lock (gate) return new List<Entry>(entries);
    }

    public void Clear()
    {
        lock (gate)
        {
            entries.Clear();
            errorCount = warningCount = infoCount = droppedCount = 0;
            version++;
        }
    }

    /// <summary>The log as text for the clipboard: errors only, or errors and warnings, or all.</summary>
    public string ToPlainText(bool errorsOnly, bool warningsAndErrors)
    {
        var sb = new StringBuilder();
        foreach (Entry e in Snapshot())
        {
            bool err = IsError(e.type);
            if (errorsOnly && !err) continue;
            if (warningsAndErrors && !err && e.type != LogType.Warning) continue;
            sb.Append('[').Append(e.time).Append("] ").Append(e.type).Append(": ").Append(e.message);
            if (e.repeats > 0) sb.Append(" (x").Append(e.repeats + 1).Append(')');
            sb.Append('\n');
            if (err && !string.IsNullOrEmpty(e.stackTrace)) sb.Append(e.stackTrace.TrimEnd()).Append('\n');
        }
        return sb.ToString();
    }
}
