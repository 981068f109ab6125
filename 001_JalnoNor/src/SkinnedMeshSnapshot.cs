using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps a CPU-baked copy of every skinned mesh of the loaded model in its current pose, so
/// picking, baking and overlays work on the shape that is shown rather than the bind pose. The
/// bones' local transforms are watched; when they move the snapshots are rebaked at the end of the
/// frame, <see cref="poseVersion"/> goes up and <see cref="OnSnapshotsRebuilt"/> fires.
/// </summary>
public class SkinnedMeshSnapshot : MonoBehaviour
{
    public static SkinnedMeshSnapshot Instance { get; private set; }

    [Tooltip("Rebake automatically at the end of a frame in which the pose moved.")]
    public bool autoRefresh = true;

    /// <summary>Goes up by one every time the snapshots are rebaked.</summary>
    public int poseVersion;

    public event Action OnSnapshotsRebuilt;

    private readonly Dictionary<SkinnedMeshRenderer, Mesh> posed = new Dictionary<SkinnedMeshRenderer, Mesh>();
    private readonly List<Transform> watched = new List<Transform>();
    private readonly List<Matrix4x4> watchedPose = new List<Matrix4x4>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        ReleaseAll();
        if (Instance == this) Instance = null;
    }

    /// <summary>Takes the model's skinned renderers in hand and bakes their current pose.</summary>
    public void Bind(GameObject model)
    {
        ReleaseAll();
        if (model == null) return;
        HashSet<Transform> seen = new HashSet<Transform>();
        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null || smr.sharedMesh == null) continue;
            posed[smr] = null;
            if (smr.bones == null) continue;
            foreach (Transform bone in smr.bones)
                if (bone != null && seen.Add(bone)) watched.Add(bone);
        }
        RefreshNow();
    }

    /// <summary>Destroys every snapshot and forgets the model.</summary>
    public void ReleaseAll()
    {
        foreach (Mesh m in posed.Values) if (m != null) Destroy(m);
        posed.Clear();
        watched.Clear();
        watchedPose.Clear();
    }

    /// <summary>True when a bone moved since the last bake.</summary>
    public bool IsPoseDirty()
    {
        if (watched.Count != watchedPose.Count) return true;
        for (int i = 0; i < watched.Count; i++)
        {
            Transform t = watched[i];
            if (t != null && Local(t) != watchedPose[i]) return true;
        }
        return false;
    }

    /// <summary>Rebakes every snapshot now.</summary>
    public void RefreshNow()
    {
        List<SkinnedMeshRenderer> keys = new List<SkinnedMeshRenderer>(posed.Keys);
        foreach (SkinnedMeshRenderer smr in keys) Bake(smr);
        watchedPose.Clear();
        foreach (Transform t in watched) watchedPose.Add(t != null ? Local(t) : Matrix4x4.identity);
        poseVersion++;
        if (OnSnapshotsRebuilt != null) OnSnapshotsRebuilt();
    }

    /// <summary>Rebakes one renderer's snapshot (e.g. after its topology changed) and returns it.</summary>
    public Mesh RebakeFor(SkinnedMeshRenderer smr)
    {
        if (smr == null || smr.sharedMesh == null) return null;
        return Bake(smr);
    }

    /// <summary>The renderer's posed snapshot, baked on first use.</summary>
    public Mesh PosedMesh(SkinnedMeshRenderer smr)
    {
        if (smr == null || smr.sharedMesh == null) return null;
        Mesh m;
        if (posed.TryGetValue(smr, out m) && m != null) return m;
        return Bake(smr);
    }

    /// <summary>
    /// Copies the posed vertex positions onto a mesh built from the same vertices (a clone of the
    /// renderer's mesh). False when the counts differ.
    /// </summary>
    public bool ApplyPosedVertices(SkinnedMeshRenderer smr, Mesh target)
    {
        Mesh m = PosedMesh(smr);
        if (m == null || target == null || m.vertexCount != target.vertexCount) return false;
        target.vertices = m.vertices;
        target.RecalculateBounds();
        return true;
    }

    /// <summary>The mesh a renderer shows: the posed snapshot for a skinned renderer, else its filter's mesh.</summary>
    public static Mesh MeshFor(Renderer renderer)
    {
        if (renderer == null) return null;
        SkinnedMeshRenderer smr = renderer as SkinnedMeshRenderer;
        if (smr != null)
        {
            Mesh m = Instance != null ? Instance.PosedMesh(smr) : null;
            return m != null ? m : smr.sharedMesh;
        }
        MeshFilter mf = renderer.GetComponent<MeshFilter>();
        return mf != null ? mf.sharedMesh : null;
    }

    /// <summary>Points a collider at the renderer's posed shape (forcing the collider to rebuild).</summary>
    public static void PointColliderAtPosed(SkinnedMeshRenderer smr, MeshCollider collider)
    {
        if (smr == null || collider == null) return;
        Mesh m = MeshFor(smr);
        collider.sharedMesh = null;
        collider.sharedMesh = m;
    }

    private void LateUpdate()
    {
        if (autoRefresh && posed.Count > 0 && IsPoseDirty()) RefreshNow();
    }

    private Mesh Bake(SkinnedMeshRenderer smr)
    {
        Mesh m;
        posed.TryGetValue(smr, out m);
        if (m == null)
        {
            m = new Mesh();
            m.name = smr.sharedMesh.name + "_Posed";
        }
        smr.BakeMesh(m, true);
        posed[smr] = m;
        return m;
    }

    private static Matrix4x4 Local(Transform t)
    {
        return Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
    }
}
