using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the mesh colliders that painting and baking raycast against: one MeshCollider per mesh of the
/// model, fitted to the posed mesh for skinned renderers, built one per frame under progress so a heavy
/// model does not freeze the window.
/// </summary>
public class ColliderBaker : MonoBehaviour
{
    [Tooltip("Milliseconds of collider building per frame before yielding.")]
    public float frameBudgetMs = 30f;

    /// <summary>True while a model bake runs.</summary>
    public bool isBaking;

    /// <summary>Colliders made or refitted by the last model bake.</summary>
    public int lastCollidersBaked;

    /// <summary>
    /// Settings every paint-target collider carries: a concave triangle collider, so rays meet the exact
    /// surface the brush paints on.
    /// </summary>
    public static void ApplyPaintTargetOptions(MeshCollider collider)
    {
        if (collider == null) return;
        collider.convex = false;
        collider.enabled = true;
    }

    /// <summary>
    /// Gives <paramref name="collider"/> the mesh <paramref name="mesh"/> and builds its collision data,
    /// then calls <paramref name="onDone"/> (may be null). Returns the collider.
    /// </summary>
    public MeshCollider BakeSingleCollider(MeshCollider collider, Mesh mesh, Action onDone)
    {
        if (collider != null)
        {
            ApplyPaintTargetOptions(collider);
            // Clearing first makes the collider rebuild even when the same mesh object changed.
            collider.sharedMesh = null;
            if (MeshBakeRasterizer.MeshHasTriangles(mesh)) collider.sharedMesh = mesh;
        }
        if (onDone != null) onDone();
        return collider;
    }

    /// <summary>
    /// Adds (or refits) a MeshCollider on every mesh under <paramref name="model"/>, reporting progress
    /// 0..1, then calls <paramref name="onDone"/> with true when at least one collider was built.
    /// </summary>
    public void BakeModel(GameObject model, Action<float> onProgress, Action<bool> onDone)
    {
        if (model == null)
        {
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(BakeModelRoutine(model, onProgress, onDone));
    }

    private IEnumerator BakeModelRoutine(GameObject model, Action<float> onProgress, Action<bool> onDone)
    {
        isBaking = true;
        lastCollidersBaked = 0;
        List<Component> sources = new List<Component>();
        foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true)) sources.Add(mf);
        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) sources.Add(smr);

        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < sources.Count; i++)
        {
            Component src = sources[i];
            if (src == null) continue;
            MeshFilter mf = src as MeshFilter;
            SkinnedMeshRenderer smr = src as SkinnedMeshRenderer;
            Mesh mesh = mf != null ? mf.sharedMesh : smr.sharedMesh;
            if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;

            MeshCollider col = src.GetComponent<MeshCollider>();
            if (col == null) col = src.gameObject.AddComponent<MeshCollider>();
            ApplyPaintTargetOptions(col);
            if (smr != null) SkinnedMeshSnapshot.PointColliderAtPosed(smr, col);
            else BakeSingleCollider(col, mesh, null);
            lastCollidersBaked++;

            if (onProgress != null) onProgress((float)(i + 1) / sources.Count);
            if (sw.Elapsed.TotalMilliseconds >= frameBudgetMs)
            {
                yield return null;
                sw.Restart();
            }
        }

        isBaking = false;
        Debug.Log("[ColliderBaker] Built " + lastCollidersBaked + " collider(s) for '" + model.name + "'.");
        if (onProgress != null) onProgress(1f);
        if (onDone != null) onDone(lastCollidersBaked > 0);
    }
}
