using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Steps through the FOLDER of the loaded image: previous or next, wrapping round at either
// end, and regenerates the mesh each time. It regenerates with the settings that are on the
// sliders right now, and the camera hold keeps the view you are holding across to the next
// photo.
//
// It does nothing in between: no capture, no regeneration, nothing but waiting, until a step
// happens.
//
// The file list is rebuilt from the folder on every step rather than cached.

public class PhotoMeshFolderNavigator : MonoBehaviour
{
    public PhotoMeshWindowController photoMeshWindow;
    public PhotoMeshCameraHold cameraHold;
    public StatusBarController statusBar; // messages only; may be null

    public static readonly string[] PhotoExtensions = ImageFileExtensions.AllDotted;

    // Step through the folder. direction is -1 for the previous image, 1 for the next.
    // Returns false when there is nowhere to go: no source folder, an empty folder, or a
    // folder holding the one image already loaded.
    public bool Step(int direction)
    {
        if (photoMeshWindow == null)
        {
            Report("The Photo To Mesh window is not available.");
            return false;
        }

        string current = photoMeshWindow.GetLoadedPhotoPath();
        if (string.IsNullOrEmpty(current) || !File.Exists(current))
        {
            Report("JalnoNor does not know which file this mesh came from, so it cannot step through the folder.");
            return false;
        }

        string folder = Path.GetDirectoryName(current);
        List<string> files = ListPhotos(folder);
        if (files.Count == 0)
        {
            Report("There are no images in that folder.");
            return false;
        }

        int index = IndexOf(files, current);
        // Falling back to index 0 means a step from a deleted file lands one place either side of
        // the first entry rather than on it.
        if (index < 0) index = 0; // the loaded file is not in the folder any more: start at the first
        // A single entry only blocks the step when it is the loaded file; a lone different file,
        // such as after a rename, is still stepped to.
        if (files.Count == 1 && index == 0 && SamePath(files[0], current))
        {
            Report("This is the only image in that folder.");
            return false;
        }

        // C# keeps the sign of a negative remainder, so fold it back into 0..Count-1 by hand.
        int next = ((index + direction) % files.Count + files.Count) % files.Count;

        // Capture FIRST, so the capture is of the old mesh from the frame where it is old.
        bool held = cameraHold != null && cameraHold.Capture();

        // The load is checked by reading the loaded path back, since a failed load leaves the old
        // path in place.
        photoMeshWindow.LoadPhoto(files[next]);

        // If the load did not take, the held view would show an unchanged mesh under the new
        // filename, so give the hold up.
        if (!SamePath(photoMeshWindow.GetLoadedPhotoPath(), files[next]))
        {
            // Cancel only when Capture succeeded, so a hold that was never taken is not undone.
            if (held) cameraHold.Cancel();
            return false;
        }

        photoMeshWindow.GenerateWithCurrentSettings();

        // Then hold, so the view carries across to the regenerated mesh.
        if (held) cameraHold.Hold();

        // The position is 1-based for display: the third of five files shows "(3 of 5)".
        Report(Path.GetFileName(files[next]) + "  (" + (next + 1) + " of " + files.Count + ")");
        return true;
    }

    // ---- The file list ------------------------------------------------------------------

    // Every file in the folder whose extension is one of ours, sorted by file name.
    //
    // IO.Directory.GetFiles hands the names back in whatever order the filesystem keeps
    // them, so without this sort "step back" would not go through the folder in a
    // predictable order. The comparison is OrdinalIgnoreCase, so upper- and lower-case names
    // sort together.
    public static List<string> ListPhotos(string folder)
    {
        List<string> files = new List<string>();
        // A missing or empty folder gives an empty list, which Step reports as having no images.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return files;

        string[] all;
        // A folder that cannot be read is treated as empty rather than stopping the step.
        try { all = Directory.GetFiles(folder); }
        catch (Exception) { return files; }

        for (int i = 0; i < all.Length; i++)
        {
            string extension = Path.GetExtension(all[i]);
            // Files with no extension can never match a dotted extension, so they are skipped
            // before the inner loop.
            if (string.IsNullOrEmpty(extension)) continue;
            for (int e = 0; e < PhotoExtensions.Length; e++)
            {
                if (string.Equals(extension, PhotoExtensions[e], StringComparison.OrdinalIgnoreCase))
                {
                    files.Add(all[i]);
                    // Stop at the first match so a file is added once even if the extension list
                    // repeats an entry.
                    break;
                }
            }
        }

        files.Sort(delegate(string a, string b)
        {
            // Only the file name is compared, which is enough because every entry comes from the
            // same folder.
            return string.Compare(Path.GetFileName(a), Path.GetFileName(b),
                                  StringComparison.OrdinalIgnoreCase);
        });
        return files;
    }

    private static int IndexOf(List<string> files, string path)
    {
        for (int i = 0; i < files.Count; i++)
        {
            if (SamePath(files[i], path)) return i;
        }
        return -1;
    }

    // Two paths name the same file when their normalized forms match, ignoring case, so a /
    // for a \ or a trailing separator does not make them differ.
    public static bool SamePath(string a, string b)
    {
        // A null or empty path never matches anything, including another empty path.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    // The full path with forward slashes and no trailing separator.
    private static string Normalize(string path)
    {
        // GetFullPath throws on malformed paths; the fallback still unifies the separators so
        // comparison can go on.
        try { return Path.GetFullPath(path).Replace('\\', '/').TrimEnd('/'); }
        catch (Exception) { return path.Replace('\\', '/').TrimEnd('/'); }
    }

    private void Report(string message)
    {
        // With no status bar attached the message is dropped and the step result is still
        // returned.
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
