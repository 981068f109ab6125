using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Where Unity writes Player.log on this machine, and which one last time's
/// session wrote.
///
/// Unity keeps the previous run's log as Player-prev.log. A crash therefore
/// leaves behind a record that can be read on the next start, without
/// anything having to run at the moment of failure.
/// </summary>
public static class PlayerLogFiles
{
    /// <summary>The current run's log file.</summary>
    public const string LogFileName = "Player.log";

    /// <summary>The previous run's log, kept by Unity.</summary>
    public const string PreviousLogFileName = "Player-prev.log";

    /// <summary>
    /// The folder Player.log is written to, or empty if it cannot be found.
    /// Taken from Unity's console log path where available.
    /// </summary>
    public static string LogFolder()
    {
        // In the editor the console log lives elsewhere and crash reporting is
        // for players, not for anyone running this from the Unity editor.
        if (Application.isEditor)
        {
            // Returning empty here makes every path helper return empty, so in the editor the scan
            // finds nothing.
            return "";
        }

        try
        {
            string consolePath = Application.consoleLogPath;
            if (!string.IsNullOrEmpty(consolePath))
            {
                string folder = System.IO.Path.GetDirectoryName(consolePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    return folder;
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[PlayerLogFiles] consoleLogPath unavailable: " + e.Message);
        }

        // On a Windows player the log sits in persistentDataPath, so fall back
        // to that when the console log path gives nothing.
        try
        {
            string persistent = Application.persistentDataPath;
            // This fallback is taken only on a Windows player; on other platforms no console log
            // path means no log folder.
            if (!string.IsNullOrEmpty(persistent) && Application.platform == RuntimePlatform.WindowsPlayer)
            {
                return persistent;
            }
        }
        catch (Exception)
        {
        }

        return "";
    }

    /// <summary>
    /// The current run's log, or empty when it cannot be located.
    /// </summary>
    public static string CurrentLogPath()
    {
        string folder = LogFolder();
        if (string.IsNullOrEmpty(folder))
        {
            return "";
        }

        return System.IO.Path.Combine(folder, LogFileName);
    }

    /// <summary>
    /// Last run's log, or empty when there is none. On the first ever run
    /// Player-prev.log does not exist.
    /// </summary>
    public static string PreviousLogPath()
    {
        string folder = LogFolder();
        if (string.IsNullOrEmpty(folder))
        {
            return "";
        }

        string path = System.IO.Path.Combine(folder, PreviousLogFileName);
        try
        {
            return System.IO.File.Exists(path) ? path : "";
        }
        catch (Exception)
        {
            return "";
        }
    }
}

/// <summary>
/// Reads the previous run's log for errors, exceptions and an unclean end.
/// </summary>
public static class PlayerLogScan
{
    /// <summary>How much of the end of the log is read. Errors sit at the end.</summary>
    public const int MaxScanBytes = 512 * 1024;

    /// <summary>Distinct signatures are capped so a log cannot flood a report.</summary>
    public const int MaxSignatures = 25;

    /// <summary>
    /// Markers that identify a line as an exception or a crash.
    /// </summary>
    public static readonly string[] ExceptionMarkers =
    {
        "Exception:", "UnityException", "NullReferenceException",
        "IndexOutOfRangeException", "ArgumentException", "ArgumentNullException",
        "ArgumentOutOfRangeException", "InvalidOperationException", "IOException",
        "UnauthorizedAccessException", "OutOfMemoryException", "StackOverflowException",
        "Unhandled exception", "Crash!!!", "=================================================================",
        "Native stacktrace", "Obtained ", "Fatal error"
    };

    /// <summary>Lines that mark an error even without an exception type.</summary>
    public static readonly string[] ErrorMarkers =
    {
        "[Error]", "ERROR:", "Failed to", "Could not "
    };

    /// <summary>What a normal quit leaves behind as its last words.</summary>
    public static readonly string[] CleanShutdownMarkers =
    {
        "Cleanup mono", "Quitting", "Application quit", "Shutting down"
    };

    /// <summary>
    /// Scans the previous run's log and returns what was found, or null when
    /// there is no log, it could not be read, or nothing abnormal is in it.
    /// </summary>
    public static PlayerLogScanResult ScanPreviousSession()
    {
        try
        {
            string path = PlayerLogFiles.PreviousLogPath();
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            string tail = ReadTail(path, MaxScanBytes);
            if (string.IsNullOrEmpty(tail))
            {
                return null;
            }

            var result = new PlayerLogScanResult { logPath = path };
            // A tail read starting mid-file may begin with a partial line; it is scanned like any
            // other.
            string[] lines = tail.Replace("\r\n", "\n").Split('\n');

            var seen = new HashSet<string>();

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0)
                {
                    continue;
                }

                bool isException = ContainsAny(line, ExceptionMarkers);
                // An exception line always counts as an error too, so errorCount is never less
                // than exceptionCount.
                bool isError = isException || ContainsAny(line, ErrorMarkers);
                if (!isError)
                {
                    continue;
                }

                result.errorCount++;
                if (isException)
                {
                    result.exceptionCount++;
                }

                // Signatures are redacted before they are compared or stored, so two lines that
                // differ only in a path or an address count as one.
                string signature = LogRedactor.RedactLine(line).Trim();
                if (signature.Length > 300)
                {
                    signature = signature.Substring(0, 300);
                }

                // The first line that names an exception is the most likely
                // cause of a crash. Later ones are often consequences.
                if (result.firstErrorLine.Length == 0 && isException)
                {
                    result.firstErrorLine = signature;
                }

                // Duplicates still add to the counts; once 25 distinct signatures are kept, new
                // ones are counted but not listed.
                if (seen.Add(signature) && result.signatures.Count < MaxSignatures)
                {
                    result.signatures.Add(signature);
                }
            }

            // Checks the raw lines, not the redacted ones, so the shutdown markers are matched as
            // Unity wrote them.
            result.endedAbruptly = !EndedCleanly(lines);

            // With no exception line, fall back to the first error found.
            if (result.firstErrorLine.Length == 0 && result.signatures.Count > 0)
            {
                result.firstErrorLine = result.signatures[0];
            }

            // Plain errors alone do not trigger a report; an exception or an unclean end is
            // needed.
            return result.IsWorthReporting ? result : null;
        }
        catch (Exception e)
        {
            // A failed scan must never block startup.
            Debug.LogWarning("[PlayerLogScan] Scan failed; carrying on. " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// True when the log's last meaningful lines show a normal shutdown.
    /// Absence of any of these at the end is itself a signal: the process went
    /// away without unwinding, as in a crash or a forced close.
    /// </summary>
    public static bool EndedCleanly(string[] lines)
    {
        // No lines at all counts as clean, so an empty input never reports an abrupt end.
        if (lines == null || lines.Length == 0)
        {
            return true;
        }

        // Only the last 40 split entries are checked, blank ones included; a marker any earlier
        // does not count.
        int from = Math.Max(0, lines.Length - 40);
        for (int i = from; i < lines.Length; i++)
        {
            if (ContainsAny(lines[i], CleanShutdownMarkers))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads at most the last maxBytes of a file, so memory stays bounded
    /// however large the log has grown.
    /// </summary>
    public static string ReadTail(string path, int maxBytes)
    {
        try
        {
            // FileShare.ReadWrite so reading does not fail if the file is still
            // open elsewhere. We only ever read.
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                       System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                long length = stream.Length;
                if (length <= 0)
                {
                    return "";
                }

                // When the file is smaller than maxBytes it is read whole; a 2 MB log with
                // maxBytes of 512 KB is read from offset 1.5 MB.
                int toRead = (int)Math.Min(length, maxBytes);
                stream.Seek(length - toRead, System.IO.SeekOrigin.Begin);

                var buffer = new byte[toRead];
                int read = stream.Read(buffer, 0, toRead);
                if (read <= 0)
                {
                    return "";
                }

                // The seek can land in the middle of a multi-byte character; the decoder replaces
                // the broken bytes rather than throwing.
                return new System.Text.UTF8Encoding(false)
                    .GetString(buffer, 0, read);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[PlayerLogScan] Could not read '" + path + "': " + e.Message);
            return "";
        }
    }

    private static bool ContainsAny(string line, string[] markers)
    {
        for (int i = 0; i < markers.Length; i++)
        {
            // Ordinal and case-sensitive, so "error:" does not match the "ERROR:" marker.
            if (line.IndexOf(markers[i], StringComparison.Ordinal) >= 0)
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>What was found in the previous run's log.</summary>
public class PlayerLogScanResult
{
    public int errorCount;
    public int exceptionCount;
    public bool endedAbruptly;

    /// <summary>True when an exception or an unclean end was seen.</summary>
    public bool IsWorthReporting
    {
        get { return exceptionCount > 0 || endedAbruptly; }
    }

    public string logPath = "";

    /// <summary>The first line naming an exception, else the first error line, or empty.</summary>
    public string firstErrorLine = "";

    /// <summary>Distinct error lines found, already redacted.</summary>
    public List<string> signatures = new List<string>();
}
