using System;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Which submeshes (by positional index, as in PaintEngine.activePaintManagers) are hidden or
/// locked. A hidden submesh is not drawn, not hit by visible raycasts and takes no paint; a locked
/// one is drawn but takes no paint. The state resets when painting is cleared.
/// </summary>
public class SubmeshVisibilityController : MonoBehaviour
{
    [Tooltip("The painted model's canvases.")]
    public PaintEngine paintEngine;

    /// <summary>Raised after a submesh is hidden, shown, locked or unlocked.</summary>
    public event Action OnChanged;

    private readonly HashSet<int> hidden = new HashSet<int>();
    private readonly HashSet<int> locked = new HashSet<int>();
    private readonly Dictionary<int, Material> hiddenMaterials = new Dictionary<int, Material>();
    private Material invisible;

    private void Start()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared += ResetAll;
    }

    private void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared -= ResetAll;
    }

    private void ResetAll()
    {
        hidden.Clear();
        locked.Clear();
        hiddenMaterials.Clear();
        OnChanged?.Invoke();
    }

    public bool HasHidden => hidden.Count > 0;

    public bool IsSubmeshHidden(int positional) => hidden.Contains(positional);

    public bool IsSubmeshLocked(int positional) => locked.Contains(positional);

    /// <summary>True when this submesh is the only one shown.</summary>
    public bool IsIsolated(int positional)
    {
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        return count > 1 && !hidden.Contains(positional) && hidden.Count == count - 1;
    }

    public void SetHidden(int positional, bool value)
    {
        if (!Apply(positional, value)) return;
        OnChanged?.Invoke();
    }

    public void ToggleHidden(int positional)
    {
        SetHidden(positional, !hidden.Contains(positional));
    }

    /// <summary>Shows <paramref name="positional"/> and hides every other submesh.</summary>
    public void ShowOnly(int positional)
    {
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        for (int i = 0; i < count; i++) Apply(i, i != positional);
        OnChanged?.Invoke();
    }

    public void SetLocked(int positional, bool value)
    {
        if (value ? !locked.Add(positional) : !locked.Remove(positional)) return;
        OnChanged?.Invoke();
    }

    /// <summary>Hides by swapping the submesh's material slot for an invisible one; shows by putting it back.</summary>
    private bool Apply(int positional, bool hide)
    {
        PaintManager pm = paintEngine != null ? paintEngine.GetPaintManagerByIndex(positional) : null;
        if (pm == null || hide == hidden.Contains(positional)) return false;
        Renderer rend = pm.ObjectForPainting != null ? pm.ObjectForPainting.GetComponent<Renderer>() : null;
        Material[] mats = rend != null ? rend.sharedMaterials : null;
        bool slot = mats != null && pm.SubMesh >= 0 && pm.SubMesh < mats.Length;
        if (hide)
        {
            hidden.Add(positional);
            if (!slot) return true;
            if (invisible == null) invisible = new Material(Shader.Find("Hidden/InternalErrorShader")) { name = "HiddenSubmesh" };
            hiddenMaterials[positional] = mats[pm.SubMesh];
            mats[pm.SubMesh] = invisible;
        }
        else
        {
            hidden.Remove(positional);
            if (!slot || !hiddenMaterials.TryGetValue(positional, out Material m)) return true;
            hiddenMaterials.Remove(positional);
            mats[pm.SubMesh] = m;
        }
        rend.sharedMaterials = mats;
        return true;
    }

    /// <summary>True when the canvas's submesh is hidden or locked, so it takes no paint.</summary>
    public bool IsPaintManagerBlocked(PaintManager pm)
    {
        int pos = IndexOf(pm);
        return pos >= 0 && (hidden.Contains(pos) || locked.Contains(pos));
    }

    private int IndexOf(PaintManager pm)
    {
        if (pm == null || paintEngine == null) return -1;
        int pos = paintEngine.activePaintManagers.IndexOf(pm);
        if (pos >= 0) return pos;
        // A channel canvas shares its albedo canvas's object and submesh.
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager a = paintEngine.activePaintManagers[i];
            if (a != null && a.ObjectForPainting == pm.ObjectForPainting && a.SubMesh == pm.SubMesh) return i;
        }
        return -1;
    }

    /// <summary>Positional index of the submesh of <paramref name="go"/>'s renderer, or -1.</summary>
    private int Positional(GameObject go, int subMesh)
    {
        if (paintEngine == null || go == null) return -1;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm != null && pm.ObjectForPainting == go && pm.SubMesh == subMesh) return i;
        }
        return -1;
    }

    public bool IsRendererSubmeshHidden(GameObject go, int subMesh)
    {
        int pos = Positional(go, subMesh);
        return pos >= 0 && hidden.Contains(pos);
    }

    /// <summary>Positional index of the submesh a raycast hit, from the hit triangle; -1 off the model.</summary>
    public int ResolveSubmeshIndex(RaycastHit hit)
    {
        if (hit.collider == null) return -1;
        GameObject go = hit.collider.gameObject;
        Mesh mesh = hit.collider is MeshCollider mc ? mc.sharedMesh : null;
        if (mesh == null || hit.triangleIndex < 0) return Positional(go, 0);
        int start = 0;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            int tris = (int)mesh.GetIndexCount(s) / 3;
            if (hit.triangleIndex < start + tris) return Positional(go, s);
            start += tris;
        }
        return -1;
    }

    public bool IsHitOnHiddenSubmesh(RaycastHit hit)
    {
        int pos = ResolveSubmeshIndex(hit);
        return pos >= 0 && hidden.Contains(pos);
    }

    /// <summary>Nearest hit that is not on a hidden submesh.</summary>
    public bool RaycastVisible(Ray ray, float maxDistance, int layerMask, out RaycastHit hit)
    {
        RaycastHit[] hits = Physics.RaycastAll(ray, maxDistance, layerMask);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits)
        {
            if (IsHitOnHiddenSubmesh(h)) continue;
            hit = h;
            return true;
        }
        hit = default(RaycastHit);
        return false;
    }
}
