using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The high-poly sources a normal bake can read from: the denser LOD levels of the loaded model (every
/// level except the one being painted). Keeps the picked source, its triangle count and whether it is
/// shown; a source stays hidden unless the user or a running bake shows it.
/// </summary>
public class HighPolyBakeSource : MonoBehaviour
{
    public AppManager appManager;
    public LODResolver lodResolver;

    [Tooltip("Triangle count above which preparing the source asks for confirmation first.")]
    public long heavyTriangleThreshold = 2000000;

    /// <summary>Display names of the sources, parallel to the source list.</summary>
    public List<string> sourceNames = new List<string>();

    /// <summary>Index of the picked source in <see cref="sourceNames"/>; -1 when none.</summary>
    public int selectedIndex = -1;

    /// <summary>True while the picked source's objects are shown.</summary>
    public bool sourceVisible;

    /// <summary>Raised after the source list was rebuilt.</summary>
    public event Action OnSourcesChanged;

    readonly List<int> sourceLevels = new List<int>();

    public int SourceCount => sourceNames.Count;

    public bool HasSource => selectedIndex >= 0 && selectedIndex < sourceLevels.Count && GetSelectedObjects().Count > 0;

    /// <summary>Rebuilds the list from the LOD levels of the current model; picks the densest one.</summary>
    public void RefreshSources()
    {
        sourceNames.Clear();
        sourceLevels.Clear();
        if (lodResolver == null && appManager != null) lodResolver = appManager.lodResolver;
        if (lodResolver != null && lodResolver.hasLods)
        {
            for (int level = 0; level < lodResolver.LodCount; level++)
            {
                if (level == lodResolver.activeIndex) continue;
                sourceLevels.Add(level);
                sourceNames.Add(level < lodResolver.lodNames.Count ? lodResolver.lodNames[level] : "LOD" + level);
            }
        }
        selectedIndex = sourceLevels.Count > 0 ? 0 : -1;
        sourceVisible = false;
        if (OnSourcesChanged != null) OnSourcesChanged();
    }

    public void SetSelectedIndex(int index)
    {
        if (index < 0 || index >= sourceLevels.Count || index == selectedIndex) return;
        bool wasVisible = sourceVisible;
        if (wasVisible) SetSourceVisible(false);
        selectedIndex = index;
        if (wasVisible) SetSourceVisible(true);
    }

    /// <summary>The picked source's objects (empty when none).</summary>
    public List<GameObject> GetSelectedObjects()
    {
        List<GameObject> list = new List<GameObject>();
        if (lodResolver == null || selectedIndex < 0 || selectedIndex >= sourceLevels.Count) return list;
        List<GameObject> level = lodResolver.GetLevelObjects(sourceLevels[selectedIndex]);
        if (level != null) foreach (GameObject go in level) if (go != null) list.Add(go);
        return list;
    }

    /// <summary>Shows or hides the picked source's objects.</summary>
    public void SetSourceVisible(bool visible)
    {
        foreach (GameObject go in GetSelectedObjects()) go.SetActive(visible);
        sourceVisible = visible && HasSource;
    }

    public string SelectedName()
    {
        return selectedIndex >= 0 && selectedIndex < sourceNames.Count ? sourceNames[selectedIndex] : "";
    }

    /// <summary>Triangles in all meshes of the picked source.</summary>
    public long SelectedTriangleCount()
    {
        long tris = 0;
        foreach (GameObject go in GetSelectedObjects())
        {
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null) tris += CountTriangles(mf.sharedMesh);
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.sharedMesh != null) tris += CountTriangles(smr.sharedMesh);
        }
        return tris;
    }

    static long CountTriangles(Mesh mesh)
    {
        long n = 0;
        for (int s = 0; s < mesh.subMeshCount; s++) n += (long)mesh.GetIndexCount(s) / 3;
        return n;
    }

    public bool IsSelectedHeavy()
    {
        return SelectedTriangleCount() > heavyTriangleThreshold;
    }

    /// <summary>True when <paramref name="t"/> belongs to any source (the object or one of its children).</summary>
    public bool ContainsTransform(Transform t)
    {
        if (t == null || lodResolver == null) return false;
        foreach (int level in sourceLevels)
        {
            List<GameObject> objs = lodResolver.GetLevelObjects(level);
            if (objs == null) continue;
            foreach (GameObject go in objs)
                if (go != null && (t == go.transform || t.IsChildOf(go.transform))) return true;
        }
        return false;
    }
}
