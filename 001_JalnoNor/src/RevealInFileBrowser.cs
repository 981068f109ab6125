/*
 * Opens the system file browser at a path. On Windows and macOS a file is shown selected; on other
 * systems xdg-open opens the file's containing folder, or the folder itself. Empty or missing
 * paths, and failures to start the process, return false with a user-facing message in lastError.
 */
using System;
using System.Diagnostics;
using System.IO;

/// <summary>Shows a file (selected) or a folder in the system's file browser.</summary>
public static class RevealInFileBrowser
{
    /// <summary>Why the last <see cref="Show"/> failed; "" after a success.</summary>
    public static string lastError = "";

    public static bool Show(string path)
    {
        // lastError is reset first so that a success leaves it empty.
        lastError = "";
        if (string.IsNullOrEmpty(path))
        {
            lastError = "There is no file to show.";
            return false;
        }
        bool isFile = File.Exists(path);
        if (!isFile && !Directory.Exists(path))
        {
            lastError = "'" + path + "' was not found. It may have been moved or deleted.";
            return false;
        }
        try
        {
            ProcessStartInfo info;
            if (OperatingSystem.IsWindows())
                info = new ProcessStartInfo("explorer.exe", isFile ? "/select,\"" + path + "\"" : "\"" + path + "\"");
            else if (OperatingSystem.IsMacOS())
                info = new ProcessStartInfo("open", isFile ? "-R \"" + path + "\"" : "\"" + path + "\"");
            else
                info = new ProcessStartInfo("xdg-open", "\"" + (isFile ? Path.GetDirectoryName(path) : path) + "\"");
            // The named program is started directly with its quoted arguments.
            info.UseShellExecute = false;
            Process.Start(info);
            return true;
        }
        catch (Exception e)
        {
            lastError = "The file browser could not be opened. Details: " + e.Message;
            return false;
        }
    }
}
