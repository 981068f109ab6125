using System;
using System.IO;
using System.Text;
using UnityEngine;

// -------------------------------------------------------------------------
//  TutorRegistryExport
//
//  An export of the live FeatureRegistry's own catalogue - one JSON file,
//  written the moment it is asked for. Nothing here changes what the
//  registry holds, and nothing loads this file back: it is a dump for a
//  human (or a later corpus-maintenance pass) to inspect.
//
//  Writes .tutor_registry.json to Application.persistentDataPath (resolved
//  through TutorPaths) - not StreamingAssets, which is read-only in an
//  installed player.
//
//  Triggered from the component's context menu in the Unity Editor
//  ("Export Feature Registry For The Tutor Corpus") or by calling Export().
// -------------------------------------------------------------------------
public class TutorRegistryExport : MonoBehaviour
{
    // Assigned in Unity's Inspector. Export() reports and does nothing when
    // it is left empty.
    public FeatureRegistry registry;

    // Visible in the Inspector after any Export() call - where it went, or
    // why it did not.
    public string lastNote = "";

    // Editor right-click menu item on the component in the Inspector.
    [ContextMenu("Export Feature Registry For The Tutor Corpus")]
    public void ExportFromMenu()
    {
        Export();
    }

    // Serialises every non-null, displayName-bearing registry entry to
    // .tutor_registry.json and returns the file's full path, or "" on any
    // failure - never throws, and reports the failure to lastNote and the
    // console.
    public string Export()
    {
        if (registry == null)
        {
            lastNote = "No registry is wired, so there was nothing to export.";
            Debug.LogWarning("[TutorRegistryExport] " + lastNote);
            return "";
        }

        StringBuilder sb = new StringBuilder();
        // The export records the app's own version, escaped like every other string value.
        sb.Append("{\"version\":\"").Append(TutorRequest.Escape(Application.version)).Append("\",");
        sb.Append("\"entries\":[");
        for (int i = 0; i < registry.entries.Count; i++)
        {
            FeatureEntry f = registry.entries[i];
            if (f == null || string.IsNullOrEmpty(f.displayName))
            {
                continue;
            }
            // Every entry ends with '}', so the last character is '[' only before the first entry.
            // This places a comma before every entry except the first.
            if (sb[sb.Length - 1] != '[')
            {
                sb.Append(',');
            }
            sb.Append('{');
            // displayName is written first and takes no leading comma; every later field adds one.
            Str(sb, "displayName", f.displayName, true);
            Str(sb, "description", f.description, false);
            Str(sb, "keywords", f.keywords, false);
            Str(sb, "locationPath", f.locationPath, false);
            Str(sb, "revealElement", f.revealElement, false);
            Str(sb, "revealTool", f.revealTool, false);
            Str(sb, "gateTag", f.gateTag, false);
            // hidden is written as a bare JSON boolean, not a quoted string.
            sb.Append(",\"hidden\":").Append(f.hidden ? "true" : "false");
            sb.Append('}');
        }
        sb.Append("]}");
        string path = TutorPaths.RegistryExportFilePath();
        try
        {
            // Overwrites any earlier export at the same path.
            File.WriteAllText(path, sb.ToString());
        }
        catch (Exception e)
        {
            // A failed write is reported, not thrown.
            lastNote = "JalnoNor could not write the registry export. Details: " + e.Message;
            Debug.LogWarning("[TutorRegistryExport] " + lastNote);
            return "";
        }
        lastNote = "Wrote " + registry.entries.Count + " features to " + path;
        Debug.Log("[TutorRegistryExport] " + lastNote);
        return path;
    }

    // Appends one `"key":"escaped value"` pair, with a leading comma unless
    // `first` - the same shape TutorRequest.Body builds by hand.
    private static void Str(StringBuilder sb, string key, string value, bool first)
    {
        if (!first)
        {
            sb.Append(',');
        }
        // A null value is written as an empty string, never as JSON null.
        sb.Append('"').Append(key).Append("\":\"").Append(TutorRequest.Escape(value != null ? value : "")).Append('"');
    }
}
