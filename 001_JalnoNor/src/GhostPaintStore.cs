using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

// The saved-ghost library:
//   - SaveCurrent(name): named capture of the ghosted triangle set
//                         (overwrites same-named).
//   - Restore(name):     hands the saved selection and its hidden flag to
//                         MeshGhoster.ApplySelection.
//   - Delete / Clear.
//   - SaveToFile/LoadFromFile: versioned "key=value" file. A missing file
//     loads empty; a read error is logged, never thrown.

public class GhostPaintStore : MonoBehaviour
{
    public MeshGhoster ghoster;

    // Fires after every library mutation (save/restore/delete/clear/load) so
    // the option-bar list can rebuild.
    public event Action OnChanged;

    void Notify() { if (OnChanged != null) OnChanged(); }

    // ---- Querying (UI list) ----

    public List<string> ListNames()
    {
        var names = new List<string>(ghosts.Count);
        foreach (var g in ghosts) names.Add(g.name);
        return names;
    }

    public bool Exists(string name) { return Find(name) != null; }

    public GhostPaintData Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (var g in ghosts)
            if (g.name == name) return g;
        return null;
    }

    public int Count { get { return ghosts.Count; } }

    // ---- Library operations ----

    // Save the CURRENT ghost selection under `name` (overwrites same-named).
    // Returns false when there is no ghoster or nothing is ghosted.
    public bool SaveCurrent(string name)
    {
        if (ghoster == null) return false;
        if (!ghoster.HasMarks) return false;
        MeshGhoster.Selection sel = ghoster.CaptureSelection();
        GhostPaintData e = GhostPaintData.FromSelection(name, true, sel);
        // Matching is by exact, case-sensitive name; the replaced entry is removed before the new
        // one is inserted.
        GhostPaintData old = Find(name);
        if (old != null) ghosts.Remove(old);
        // Newest entries go first, so the list shows the most recent save at the top.
        ghosts.Insert(0, e);
        activeName = e.name;
        Notify();
        return true;
    }

    // Apply a saved ghost selection - see MeshGhoster.ApplySelection.
    public bool Restore(string name)
    {
        if (ghoster == null) return false;
        GhostPaintData e = Find(name);
        if (e == null) return false;
        ghoster.ApplySelection(e.selection, e.hidden);
        activeName = e.name;
        Notify();
        return true;
    }

    public bool Delete(string name)
    {
        GhostPaintData e = Find(name);
        if (e == null) return false;
        ghosts.Remove(e);
        // The active marker is cleared only when it names the deleted entry.
        if (activeName == name) activeName = "";
        Notify();
        return true;
    }

    public void ClearLibrary()
    {
        ghosts.Clear();
        activeName = "";
        Notify();
    }

    // ---- Session persistence: a header, "===", then entries each closed
    // by "---". An empty library deletes the file.
    public bool SaveToFile(string path)
    {
        try
        {
            // An empty library removes the file rather than writing just a header.
            if (ghosts.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            var sb = new StringBuilder(1024);
            sb.Append("version=1\n");
            sb.Append("ghostCount=").Append(ghosts.Count).Append('\n');
            // The active name is written without escaping, so it must stay on one line.
            sb.Append("active=").Append(activeName ?? "").Append('\n');
            sb.Append("===\n");
            foreach (var g in ghosts) g.Append(sb);
            File.WriteAllText(path, sb.ToString());
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError("[GhostPaintStore] Could not write '" + path + "': " + ex.Message);
            return false;
        }
    }

    public bool LoadFromFile(string path)
    {
        // The library is emptied before reading, so a failed read leaves it empty, not half-loaded
        // from before.
        ghosts.Clear();
        activeName = "";
        try
        {
            if (!File.Exists(path)) { Notify(); return true; }
            // All line endings become "\n" so files written on any platform split the same way.
            string[] lines = File.ReadAllText(path).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            bool inEntries = false;
            var cur = new List<string>();
            foreach (string raw in lines)
            {
                if (!inEntries)
                {
                    if (raw == "===") inEntries = true;
                    else
                    {
                        int eq = raw.IndexOf('=');
                        // Before "===" only the active key is used; version and ghostCount are not
                        // read.
                        if (eq > 0 && raw.Substring(0, eq) == "active")
                            activeName = raw.Substring(eq + 1);
                    }
                    continue;
                }
                if (raw == "---")
                {
                    if (cur.Count > 0)
                    {
                        ghosts.Add(GhostPaintData.ParseBlock(cur));
                        cur.Clear();
                    }
                }
                else if (raw.Length > 0) cur.Add(raw);
            }
            // A final block without a closing "---" is still kept.
            if (cur.Count > 0) ghosts.Add(GhostPaintData.ParseBlock(cur));
            Notify();
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError("[GhostPaintStore] Could not read '" + path + "': " + ex.Message);
            // Listeners are told even on failure, because the library was already cleared.
            Notify();
            return false;
        }
    }

    readonly List<GhostPaintData> ghosts = new List<GhostPaintData>();
    public string activeName = "";
}
