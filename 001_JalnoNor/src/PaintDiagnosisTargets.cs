using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The renderers and meshes every diagnosis scan and fill works on: one entry per renderer that
/// carries an initialized paint manager, or, with none, every mesh renderer of the loaded model.
/// Scans and fills collect through here so they agree about what is on the model.
/// </summary>
public static class PaintDiagnosisTargets
{
    /// <summary>A renderer and the mesh its triangles index into.</summary>
    public class Entry
    {
        public Renderer renderer;
        public Mesh mesh;
    }

    public static List<Entry> Collect(PaintEngine paintEngine, ModelImporter modelImporter)
    {
        List<Entry> entries = new List<Entry>();
        HashSet<Renderer> seen = new HashSet<Renderer>();
        if (paintEngine != null && paintEngine.activePaintManagers != null)
        {
            foreach (XDPaint.PaintManager pm in paintEngine.activePaintManagers)
            {
                if (pm == null || !pm.Initialized) continue;
                GameObject go = pm.ObjectForPainting != null ? pm.ObjectForPainting : pm.gameObject;
                Renderer rend = go.GetComponent<Renderer>();
                Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
                if (rend == null || mesh == null || !seen.Add(rend)) continue;
                entries.Add(new Entry { renderer = rend, mesh = mesh });
            }
        }
        if (entries.Count > 0 || modelImporter == null || modelImporter.currentModel == null) return entries;

        foreach (Renderer rend in modelImporter.currentModel.GetComponentsInChildren<Renderer>())
        {
            Mesh mesh = null;
            if (rend is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
            else
            {
                MeshFilter mf = rend.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
            }
            if (mesh != null && seen.Add(rend)) entries.Add(new Entry { renderer = rend, mesh = mesh });
        }
        return entries;
    }
}
