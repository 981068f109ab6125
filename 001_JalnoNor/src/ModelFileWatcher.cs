using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Watches the current model's file on disk. When it is saved again (its time or size changes and
/// then holds still for one poll, so a half-written file is not reported), OnModelFileChanged is
/// raised once for that version. AcceptCurrentFile marks the version on disk as seen.
/// </summary>
public class ModelFileWatcher : MonoBehaviour
{
    [Tooltip("The importer whose current file is watched.")]
    public ModelImporter modelImporter;

    [Tooltip("Watch the model file for changes.")]
    public bool watchEnabled = true;

    [Tooltip("Seconds between checks of the file.")]
    public float pollSeconds = 1f;

    public event Action<string> OnModelFileChanged;

    private string watchedPath = "";
    private string acceptedStamp = "";
    private string pendingStamp = "";
    private string raisedStamp = "";
    private float nextPoll;

    /// <summary>True when the current model came from a file that is still on disk.</summary>
    public bool HasWatchableFile()
    {
        string path = CurrentPath();
        return !string.IsNullOrEmpty(path) && File.Exists(path);
    }

    /// <summary>Takes the file as it is now as the known version.</summary>
    public void AcceptCurrentFile()
    {
        watchedPath = CurrentPath();
        acceptedStamp = Stamp(watchedPath);
        pendingStamp = "";
        raisedStamp = "";
    }

    private void Update()
    {
        if (!watchEnabled || modelImporter == null || modelImporter.isLoading) return;
        string path = CurrentPath();
        if (path != watchedPath)
        {
            AcceptCurrentFile();
            return;
        }
        if (string.IsNullOrEmpty(path) || Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + Mathf.Max(0.1f, pollSeconds);

        string stamp = Stamp(path);
        if (stamp.Length == 0 || stamp == acceptedStamp || stamp == raisedStamp) return;
        if (stamp != pendingStamp)
        {
            pendingStamp = stamp;
            return;
        }
        raisedStamp = stamp;
        Debug.Log("[ModelFileWatcher] Model file changed on disk: " + path);
        OnModelFileChanged?.Invoke(path);
    }

    private string CurrentPath()
    {
        return modelImporter != null ? modelImporter.currentFilePath ?? "" : "";
    }

    /// <summary>Last write time and length of the file, or "" when it cannot be read.</summary>
    private static string Stamp(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
            var info = new FileInfo(path);
            return info.LastWriteTimeUtc.Ticks + ":" + info.Length;
        }
        catch (Exception)
        {
            return "";
        }
    }
}
