using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using XDPaint;
using Debug = UnityEngine.Debug;

/// <summary>
/// ORCHESTRATOR for high-poly baking.
///
/// Drives one bake from start to finish:
///   1. make the high-poly source visible and prepare and cook its colliders
///   2. rasterize the UV layout of each eligible low-poly submesh
///   3. for each mapped texel, ray-cast toward the high-poly along the low-poly's
///      normal and record where the high-poly surface is
///   4. encode that as a tangent-space normal map (and optionally a height map) and
///      hand it to the layer machinery
///   5. remove the helper colliders and hide the source again if the bake showed it
///
/// PROGRESSIVE, like the rest of the app: the projection is a for-loop spread over
/// frames with a per-frame time budget, so the UI stays responsive and can report
/// progress. A 1024² bake with a ray per texel is ~1M raycasts — single-frame that is
/// a hard freeze; spread out it is a few hundred milliseconds per frame.
///
/// Attach to the object named "MeshBakeManager". Wire the fields and call:
///     StartBakeNormals(onProgress, onDone);
/// </summary>
public class MeshBakeManager : MonoBehaviour
{
    [Header("References")]
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public HighPolyBakeSource bakeSource;
    public HighPolyProjector projector;
    public MeshBakeRasterizer rasterizer;
    public NormalMapBaker normalBaker;
    public ColliderBaker colliderBaker;
    public HeightMapBaker heightBaker;

    [Header("Baking")]
    [Tooltip("Also produce a height map next to the normal map, from the same rays.")]
    public bool bakeHeightMap = false;
    /// <summary>Resolution of each rasterized bake texture. Shared by the normal and height passes.</summary>
    public int resolution = 1024;
    [Tooltip("How far outside the low-poly surface to cast each texel's ray, as a multiple of the calculated cage distance. Rays start on the texel plane and go OUT, so this must reach past curvature on both sides: too short and geometry hidden by the bulge is missed, too long and it picks up thin parts it shouldn't. 1 is the auto distance exactly; raise it for highly curved low-polies.")]
    public float cageMultiplier = 1f;
    [Tooltip("World units. 0 computes a distance from the meshes' size.")]
    public float cageDistance = 0f;
    [Tooltip("Skip submeshes hidden by the layer filter, since they have no UV window to bake into.")]
    public bool skipHiddenSubmeshes = true;

    [Header("Progressive execution")]
    [Tooltip("Milliseconds the projection loop may spend before yielding a frame.")]
    public float frameBudgetMs = 20f;

    [Header("UI")]
    public StatusBarController statusBar;

    public bool isBaking = false;
    public float progress = 0f;

    /// <summary>True after a finished bake if it was CANCELLED rather than completed. A
    /// cancelled bake may still have written the submeshes it reached, so the caller
    /// can decide whether to keep the partial result or throw it away.</summary>
    public bool lastBakeCancelled = false;
    /// <summary>How many submeshes the last bake actually wrote into. 0 means nothing to
    /// keep, however the run ended — check this before counting the undo slot.</summary>
    public int lastSubmeshesBaked = 0;
    /// <summary>The cage distance used by the last bake, in world units.</summary>
    public float lastCageUsed = 0f;
    private bool cancelRequested = false;
    private bool donorForcedVisible = false;
    private readonly List<Texture2D> ownedTextures = new List<Texture2D>();

    private void OnDestroy()
    {
        Restore();
        DestroyOwnedTextures();
    }

    /// <summary>
    /// Asks a running bake to stop at the next checkpoint. The bake removes the helper
    /// colliders and hides the source again before it finishes, so cancelling mid-way
    /// is safe.
    /// </summary>
    public void RequestCancel()
    {
        if (isBaking) cancelRequested = true;
    }

    /// <summary>
    /// Bake a tangent-space normal map for every low-poly submesh.
    ///
    /// onProgress(progress01, detail) and onDone(success) — same contract as
    /// LayerManager's burn coroutines, so this drops straight into the existing
    /// status-bar wiring.
    /// </summary>
    public void StartBakeNormals(Action<float, string> onProgress, Action<bool> onDone)
    {
        if (isBaking)
        {
            Debug.LogWarning("[MeshBake] A bake is already running.");
            onDone?.Invoke(false);
            return;
        }
        if (paintEngine == null || rasterizer == null || projector == null || normalBaker == null || bakeSource == null)
        {
            Debug.LogWarning("[MeshBake] Not wired.");
            onDone?.Invoke(false);
            return;
        }
        if (!bakeSource.HasSource)
        {
            Debug.LogWarning("[MeshBake] No high-poly source selected.");
            onDone?.Invoke(false);
            return;
        }
        StartCoroutine(BakeNormalsRoutine(onProgress, onDone));
    }

    private IEnumerator BakeNormalsRoutine(Action<float, string> onProgress, Action<bool> onDone)
    {
        // Claims the busy flag before the first yield, so a second StartBakeNormals in the same
        // frame is turned away by the isBaking check.
        isBaking = true;
        cancelRequested = false;
        lastBakeCancelled = false;
        lastSubmeshesBaked = 0;
        progress = 0f;
        Report(onProgress, 0f, "Preparing the high-poly source...");

        // An empty selection ends the bake before anything is shown or prepared, so there is
        // nothing to restore on this path.
        List<GameObject> donor = bakeSource.GetSelectedObjects();
        if (donor == null || donor.Count == 0)
        {
            Debug.LogWarning("[MeshBake] The selected source has no geometry.");
            Finish(onProgress, onDone, false);
            yield break;
        }

        // Raycasting hits only ACTIVE colliders, and the user may have it hidden.
        if (!bakeSource.sourceVisible)
        {
            bakeSource.SetSourceVisible(true);
            // Records that this bake, not the user, made the source visible, so Restore hides it
            // again only in that case.
            donorForcedVisible = true;
            yield return null;   // let the scene process before raycasting
        }

        // The low-poly submeshes that will be baked.
        List<PaintManager> pms = new List<PaintManager>();
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            // The index passed is the position in activePaintManagers, not in pms, so filtering
            // must happen in this same loop over i.
            if (skipHiddenSubmeshes && layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (pm.ObjectForPainting == null) continue;
            // Keeps the high-poly donor out of its own targets; baking it onto itself would
            // ray-cast against its own helper colliders.
            if (bakeSource.ContainsTransform(pm.ObjectForPainting.transform)) continue;
            pms.Add(pm);
        }
        if (pms.Count == 0)
        {
            Debug.LogWarning("[MeshBake] No eligible low-poly submesh to bake into.");
            // Nothing has been cooked yet, but the source may have been forced visible above, so
            // it must still be hidden again.
            Restore();
            Finish(onProgress, onDone, false);
            yield break;
        }

        // Colliders for the whole high-poly donor.
        List<HighPolyProjector.PendingCollider> pending = projector.PrepareHighPolyColliders(donor);

        // Cook every high-poly collider BEFORE scanning, under the progress bar, so the
        // long wait is reported rather than looking like a freeze. The cage distance
        // below reads the high-poly bounds, which must be final.
        yield return CookCollidersRoutine(pending, onProgress);
        if (cancelRequested)
        {
            Restore();
            Finish(onProgress, onDone, false);
            yield break;
        }

        // Cage distance — needs the high-poly bounds, so after the cook.
        float cage = cageDistance > 0f
            ? cageDistance
            : projector.AutoCageDistance(donor) * Mathf.Max(0.05f, cageMultiplier);
        lastCageUsed = cage;
        // Raycasts see only the high-poly helper layer, so the low-poly's own colliders cannot be
        // hit.
        int mask = 1 << projector.highPolyLayer;

        // The previous bake's textures are released only when a new bake reaches this point, so
        // they stay valid for the caller until then.
        DestroyOwnedTextures();
        // One grid is reused for every submesh. Texels outside the current submesh keep stale
        // samples, so encoders must gate on the rasterizer's texelMapped. At 1024 this is
        // 1,048,576 samples.
        HighPolyProjector.HitSample[] hits = new HighPolyProjector.HitSample[resolution * resolution];
        int baked = 0;

        for (int i = 0; i < pms.Count && !cancelRequested; i++)
        {
            PaintManager pm = pms[i];
            Mesh lowMesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (lowMesh == null) continue;
            int sub = pm.SubMesh;
            if (sub < 0 || sub >= lowMesh.subMeshCount) continue;

            string submeshLabel = "Submesh " + (i + 1) + " of " + pms.Count;
            // Progress bands: 0 to 0.02 is start-up, 0.02 to 0.2 is cooking, and 0.2 to 0.95 is
            // split evenly across submeshes. For example, with 4 submeshes the third starts at 0.2
            // + 0.75 × 2/4 = 0.575 and spans 0.1875.
            float baseP = 0.2f + 0.75f * ((float)i / pms.Count);
            float spanP = 0.75f / pms.Count;

            // ---- 1. Rasterize this submesh's UV layout ----------------------
            Report(onProgress, baseP, submeshLabel + ": mapping UVs...");
            // The rasterizer's resolution must match hits.Length, which is resolution², or
            // ProjectRoutine reads past the rasterizer's arrays.
            rasterizer.resolution = resolution;
            // ONE submesh only; the other texels stay unmapped for this pass.
            if (!rasterizer.Rasterize(lowMesh, pm.ObjectForPainting.transform, sub)) continue;
            yield return null;
            if (cancelRequested) break;

            yield return ProjectRoutine(hits, cage, mask, submeshLabel, baseP, spanP * 0.9f, onProgress);
            if (cancelRequested) break;

            // ---- 1b. Height map, from the SAME rays ------------------------
            // No second pass: the rasterization and every ray are shared.
            if (bakeHeightMap && heightBaker != null)
            {
                Report(onProgress, baseP + spanP * 0.9f, submeshLabel + ": encoding height...");
                Texture2D heightTex = heightBaker.Bake(rasterizer, hits, cage);
                if (heightTex != null)
                {
                    // The height layer is addressed by the index in activePaintManagers, not by i,
                    // which counts only the filtered list.
                    int heightLayerIndex = paintEngine.activePaintManagers.IndexOf(pm);
                    if (heightBaker.WriteToLayer(heightTex, heightLayerIndex))
                        ownedTextures.Add(heightTex);
                    else Destroy(heightTex);   // not written — nothing else holds it
                }
            }

            // ---- 2. Encode into tangent space and hand it to the layer ------
            Report(onProgress, baseP + spanP * 0.9f, submeshLabel + ": encoding tangent space...");
            Texture2D tex = normalBaker.Bake(rasterizer, hits);
            if (tex == null) continue;

            bool applied = normalBaker.ApplyToMaterial(pm, tex);
            if (applied)
            {
                ownedTextures.Add(tex);
                // Only submeshes whose normal map was applied are counted. A written height map
                // alone does not count.
                baked++;
            }
            else
            {
                Destroy(tex);   // not written — nothing else holds it
            }
            yield return null;
        }

        // ---- 3. Remove the helper colliders and hide the source again -----
        Restore();

        lastSubmeshesBaked = baked;
        // Read before Finish so that onDone callers can already see whether the run was cancelled.
        lastBakeCancelled = cancelRequested;
        UnityEngine.Debug.Log("[MeshBake] Normal bake done: " + baked + " submesh(es), cage "
            + cage.ToString("F4") + (lastBakeCancelled ? " (CANCELLED)." : "."));
        // A cancelled run reports failure even when some submeshes were written. Callers check
        // lastSubmeshesBaked for the partial result.
        Finish(onProgress, onDone, baked > 0 && !lastBakeCancelled);
    }

    /// <summary>
    /// Cook every prepared high-poly collider, one at a time, under progress.
    ///
    /// Cooking a mesh collider is the one long wait in a bake, and without progress it
    /// looks exactly like a frozen app. Stepping it here means that time happens under
    /// the Preparing label instead.
    ///
    /// Goes through ColliderBaker when it is wired; otherwise assigns directly.
    /// </summary>
    private IEnumerator CookCollidersRoutine(List<HighPolyProjector.PendingCollider> pending,
        Action<float, string> onProgress)
    {
        if (pending == null || pending.Count == 0) yield break;

        for (int i = 0; i < pending.Count && !cancelRequested; i++)
        {
            HighPolyProjector.PendingCollider pc = pending[i];
            if (pc.collider == null || pc.mesh == null) continue;

            Report(onProgress, 0.02f + 0.18f * ((float)i / pending.Count),
                "Preparing the high-poly source (" + (i + 1) + " of " + pending.Count + ")...");

            if (colliderBaker != null)
            {
                bool done = false;
                // Waits for the baker's callback. On cancel the loop stops waiting, but the
                // collider it started may still be cooking.
                colliderBaker.BakeSingleCollider(pc.collider, pc.mesh, () => done = true);
                while (!done && !cancelRequested) yield return null;
            }
            else
            {
                // Assigning sharedMesh cooks synchronously in this frame, so the yield only lets
                // the progress label draw between colliders.
                pc.collider.sharedMesh = pc.mesh;
                yield return null;
            }
        }
    }

    /// <summary>
    /// Cast one ray per mapped texel, spread over frames. Results land in the
    /// shared hits[] grid, which the encoder reads afterwards.
    /// </summary>
    private IEnumerator ProjectRoutine(HighPolyProjector.HitSample[] hits, float cage, int mask,
        string label, float baseP, float spanP, Action<float, string> onProgress)
    {
        bool[] mapped = rasterizer.texelMapped;
        Vector3[] pos = rasterizer.texelWorldPos;
        Vector3[] nrm = rasterizer.texelWorldNormal;
        int count = hits.Length;

        Stopwatch sw = Stopwatch.StartNew();
        int found = 0;
        for (int i = 0; i < count; i++)
        {
            // Checked on every texel rather than only at yields, so a cancel set from a callback
            // stops the loop on the next iteration.
            if (cancelRequested) yield break;

            if (mapped[i])
            {
                hits[i] = projector.ProjectTexel(pos[i], nrm[i], cage, mask);
                if (hits[i].mapped) found++;
            }

            // The budget is checked after each texel, so a frame can overrun frameBudgetMs by
            // about one raycast.
            if (sw.Elapsed.TotalMilliseconds >= frameBudgetMs)
            {
                float f = (float)(i + 1) / count;
                Report(onProgress, baseP + spanP * f,
                    label + ": projecting onto the high-poly (" + Mathf.RoundToInt(f * 100f) + "%, " + found.ToString("N0") + " hits)");
                yield return null;
                // Restarted after the yield so the time spent off-frame does not count against the
                // next slice.
                sw.Restart();
            }
        }
    }

    /// <summary>
    /// Remove the helper high-poly colliders and hide the high-poly source again if
    /// the bake made it visible.
    /// </summary>
    public void Restore()
    {
        // Safe to call when no bake is running or more than once, since the visibility flag is
        // cleared after it is used. OnDestroy and every early exit rely on this.
        if (projector != null) projector.CleanupHighPolyColliders();
        if (donorForcedVisible)
        {
            if (bakeSource != null) bakeSource.SetSourceVisible(false);
            donorForcedVisible = false;
        }
    }

    private void DestroyOwnedTextures()
    {
        for (int i = 0; i < ownedTextures.Count; i++)
            if (ownedTextures[i] != null) Destroy(ownedTextures[i]);
        ownedTextures.Clear();
    }

    private void Report(Action<float, string> onProgress, float p, string detail)
    {
        progress = p;
        onProgress?.Invoke(p, detail);
    }

    private void Finish(Action<float, string> onProgress, Action<bool> onDone, bool ok)
    {
        isBaking = false;
        // Also clears the busy flag, so Finish must be called exactly once on every exit path of
        // the routine.
        progress = 1f;              // always reach 100%, including on cancel, so the bar
                                    // resets cleanly instead of stopping mid-way.
        onProgress?.Invoke(1f, null);
        onDone?.Invoke(ok);
    }
}
