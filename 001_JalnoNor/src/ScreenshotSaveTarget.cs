/*
 * Remembers the folder and extension of the last saved screenshot and builds new file names in
 * that folder. RecordSavedPath updates the target from a path that was saved; NextPath returns ""
 * until the folder exists, then a name of the form base_yyyyMMdd_HHmmss plus the extension, adding
 * _2, _3 and so on when that name is already taken.
 */
using System;
using System.IO;
using UnityEngine;

public class ScreenshotSaveTarget : MonoBehaviour
{
    public string folder = "";

    public string extension = ".png";

    /// <summary>
    /// Highest numbered suffix NextPath tries when names collide.
    /// </summary>
    public int maxCollisionRetries = 99;

    public bool HasTarget()
    {
        return !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
    }

    public void RecordSavedPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        try
        {
            string directoryName = Path.GetDirectoryName(path);
            // A path with no directory part leaves both folder and extension unchanged; a path
            // with no extension keeps the previous one.
            if (!string.IsNullOrEmpty(directoryName))
            {
                folder = directoryName;
                string extension = Path.GetExtension(path);
                if (!string.IsNullOrEmpty(extension))
                {
                    this.extension = extension;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[ScreenshotSaveTarget] Ignoring odd save path \"" + path + "\": " + ex.Message);
        }
    }

    public void Clear()
    {
        folder = "";
    }

    public string NextPath(string baseName)
    {
        if (!HasTarget())
        {
            return "";
        }
        string text = Sanitize(baseName);
        if (string.IsNullOrEmpty(text))
        {
            // Used when the base name is empty or is only whitespace after sanitizing.
            text = "JalnoNor";
        }
        string text2 = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string text3 = Path.Combine(folder, text + "_" + text2 + extension);
        if (!File.Exists(text3))
        {
            return text3;
        }
        // Numbering starts at 2, e.g. "base_<stamp>.png" taken gives "base_<stamp>_2.png".
        for (int i = 2; i <= maxCollisionRetries; i++)
        {
            text3 = Path.Combine(folder, text + "_" + text2 + "_" + i + extension);
            if (!File.Exists(text3))
            {
                return text3;
            }
        }
        // When every candidate exists, the last one tried is returned; with maxCollisionRetries
        // below 2 that is the unnumbered name.
        return text3;
    }

    public string TargetLabel()
    {
        if (!HasTarget())
        {
            return "";
        }
        string name = new DirectoryInfo(folder).Name;
        if (string.IsNullOrEmpty(name))
        {
            // Falls back to the full folder path when the directory name comes back empty.
            return folder;
        }
        return name;
    }

    private string Sanitize(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }
        char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
        for (int i = 0; i < invalidFileNameChars.Length; i++)
        {
            // Each invalid file-name character becomes an underscore, e.g. "a:b" turns into "a_b",
            // and surrounding whitespace is trimmed afterwards.
            name = name.Replace(invalidFileNameChars[i], '_');
        }
        return name.Trim();
    }
}
