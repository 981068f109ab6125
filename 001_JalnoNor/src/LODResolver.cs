using System;
using System.Collections.Generic;
using UnityEngine;

// Post-process for a freshly imported mesh. If the loaded model has an
// LODGroup, its levels are collected, the LODGroup is destroyed and only one
// level is kept active so multiple LODs don't render on top of each other.
//
// Selection happens once when the model finishes loading - we don't want a
// later camera move to swap LODs mid-edit.
public class LODResolver : MonoBehaviour
{
    public int preferredDefaultLOD; // 0 = highest-detail; index in the [0..N-1] range
    public bool hasLods;

    // List of LOD level names ("LOD0 (high)", "LOD1", "LOD2 (low)", ...)
    // populated by ProcessModel.
    public List<string> lodNames = new List<string>();
    public int activeIndex = -1;

    public event Action OnLODsChanged;

    public int LodCount => lodLevelObjects.Count;

    // One entry per non-empty LOD level: the GameObjects of its renderers.
    private readonly List<List<GameObject>> lodLevelObjects = new List<List<GameObject>>();

    public List<GameObject> GetLevelObjects(int level)
    {
        if (level < 0 || level >= lodLevelObjects.Count) return null;
        return lodLevelObjects[level];
    }

    public void Reset()
    {
        lodLevelObjects.Clear();
        lodNames.Clear();
        hasLods = false;
        activeIndex = -1;
    }

    // Use the first LODGroup found under 'model'; only the chosen level stays active.
    public void ProcessModel(GameObject model)
    {
        Reset();
        if (model == null) { Notify(); return; }

        var group = model.GetComponentInChildren<LODGroup>(true);
        // Models without an LODGroup keep every renderer as imported, and listeners are still
        // notified.
        if (group == null) { Notify(); return; } // regular fall-through path

        var lods = group.GetLODs();
        for (int level = 0; level < lods.Length; level++)
        {
            var distinct = new List<GameObject>();
            var renderers = lods[level].renderers;
            if (renderers != null)
            {
                for (int r = 0; r < renderers.Length; r++)
                {
                    // Destroyed renderer slots are skipped. Levels left empty are dropped, so
                    // stored indices can be lower than the LODGroup's own level numbers.
                    if (renderers[r] == null) continue;
                    distinct.Add(renderers[r].gameObject);
                }
            }
            if (distinct.Count == 0) continue;

            lodLevelObjects.Add(distinct);
            // The name uses the compacted index, but the total is the original level count. For
            // example, with three group levels where the last one is empty, the second kept level
            // is named "LOD1" without "(low)".
            lodNames.Add(MakeLevelName(lodLevelObjects.Count - 1, lods.Length, distinct[0]));
        }

        // Removing the group stops Unity from switching levels by camera distance. Destroy takes
        // effect at the end of the frame.
        UnityEngine.Object.Destroy(group);

        if (lodLevelObjects.Count <= 1)
        {
            // Nothing to switch between - treat as a flat model.
            hasLods = false;
            // A single level is forced active, since the LODGroup may have left it hidden.
            if (lodLevelObjects.Count == 1)
                SetLevelActive(0, true);
            activeIndex = lodLevelObjects.Count == 1 ? 0 : -1;
            Notify();
            return;
        }

        hasLods = true;
        // The preference is clamped to the valid range, so a value of 5 with three levels selects
        // index 2.
        int chosen = Mathf.Clamp(preferredDefaultLOD, 0, lodLevelObjects.Count - 1);
        ApplySelection(chosen);
        Notify();
    }

    public void SetActiveLOD(int index)
    {
        if (!hasLods) return;
        if (index < 0 || index >= lodLevelObjects.Count) return;
        // Reselecting the current level returns early without raising OnLODsChanged.
        if (index == activeIndex) return;

        ApplySelection(index);
        Notify();
    }

    private void ApplySelection(int index)
    {
        // A GameObject that appears in several levels ends up with the state set by the
        // highest-numbered of those levels.
        for (int i = 0; i < lodLevelObjects.Count; i++)
        {
            SetLevelActive(i, i == index);
        }
        activeIndex = index;

        Debug.Log("[LODResolver] Active LOD set to index " + index
            + (index >= 0 && index < lodNames.Count ? " (" + lodNames[index] + ")" : "")
            + " of " + lodLevelObjects.Count + ".");
    }

    private void SetLevelActive(int level, bool active)
    {
        if (level < 0 || level >= lodLevelObjects.Count) return;
        var gos = lodLevelObjects[level];
        for (int i = 0; i < gos.Count; i++)
        {
            if (gos[i] != null) gos[i].SetActive(active);
        }
    }

    private static string MakeLevelName(int level, int total, GameObject sample)
    {
        string tag;
        // Level 0 is always tagged "(high)", even when total is 1.
        if (level == 0) tag = " (high)";
        else if (level == total - 1) tag = " (low)";
        else tag = "";
        return "LOD" + level + tag;
    }

    private void Notify()
    {
        if (OnLODsChanged != null) OnLODsChanged();
    }
}
