using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using XDPaint;

/// <summary>
/// Writes every mesh in the loaded model out as its own Wavefront OBJ + MTL + PNG trio.
///
/// Intact meshes export directly - the painted texture comes from LayeredTextureExporter's composite
/// and the OBJ rides on the mesh's own import-time UV layout, so nothing gets re-authored. Meshes
/// joined into a group get their textures merged first (MeshGroupExportBaker or MeshGroupKeepUVBaker)
/// and then written as a combined trio.
///
/// One pass, the same bakers reused across groups, everything cancellable. Writes happen
/// as jobs finish so a large model never holds every bake at once.
/// </summary>
public class MeshGroupExporter : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayeredTextureExporter layeredExporter;
    public MeshGroupExportBaker baker;                  // bakes a group's merged composite
    public MeshGroupKeepUVBaker keepUVBaker;            // keep-UVs variant - original UVs, merged textures
    public StatusBarController statusBar;               // receives the final message

    public bool isRunning;
    public float progress01;                            // across the whole batch
    public string progressLabel = "";                   // e.g. "Combining Group A..." or "Exporting Mesh_3..."

    public event Action<bool, string> OnFinished;       // (success, message) - runs on the main thread

    bool cancelRequested;

    // Result of the current baker job, set by HandleBakerFinished; the coroutine polls bakerDone.
    bool bakerDone;
    bool bakerOk;
    string bakerMessage;

    // ------------------------------------------------------------------ public API

    /// <summary>
    /// Kick off an export. groups is the tool state's group list (each group names its member
    /// positional indices into PaintEngine). folderPath is the already-picked destination folder.
    /// Bails with OnFinished(false) for a bad folder or an unusable model; otherwise it runs to
    /// completion on a coroutine and fires OnFinished once all the files are out (or cancelled).
    /// </summary>
    public void BeginExport(List<MeshGroupData> groups, string folderPath)
    {
        // A second call while a batch runs is ignored silently, with no OnFinished, so a caller
        // waiting on the event must not start a new export until the first one finishes.
        if (isRunning) return;

        if (paintEngine == null || layeredExporter == null || baker == null || keepUVBaker == null)
        {
            Finish(false, "Exporter is not wired.");
            return;
        }
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
        {
            Finish(false, "Export folder does not exist.");
            return;
        }
        if (!paintEngine.isPainting)
        {
            Finish(false, "Load and paint a model before exporting.");
            return;
        }

        isRunning = true;
        cancelRequested = false;
        progress01 = 0f;
        progressLabel = "Preparing...";

        StartCoroutine(RunExport(groups, folderPath));
    }

    /// <summary>
    /// Request a stop. Both the exporter loop (between meshes) and an in-flight baker job are asked
    /// to stop.
    /// </summary>
    public void Cancel()
    {
        if (!isRunning) return;
        cancelRequested = true;
        if (baker != null && baker.isRunning) baker.Cancel();
        if (keepUVBaker != null && keepUVBaker.isRunning) keepUVBaker.Cancel();
        progressLabel = "Cancelling...";
    }

    // ------------------------------------------------------------------ the job list

    IEnumerator RunExport(List<MeshGroupData> groups, string folderPath)
    {
        // Every positional index in 0..count-1 ends up in exactly one job: combine, named intact,
        // or leftover intact.
        int count = paintEngine.GetSubmeshCount();

        // 1) Claim every positional index: groups of two or more become combine jobs, single-member
        // groups become named intact jobs, then whatever's left is exported intact.
        var claimed = new HashSet<int>();
        var combineJobs = new List<MeshGroupData>();
        var intactJobs = new List<int>();
        var intactNames = new List<string>();

        if (groups != null)
        {
            for (int g = 0; g < groups.Count; g++)
            {
                MeshGroupData grp = groups[g];
                // Null or empty groups are skipped, so they neither claim indices nor produce
                // files.
                if (grp == null || grp.members.Count == 0) continue;
                if (grp.members.Count >= 2)
                {
                    combineJobs.Add(grp);
                    // Combine members are claimed without a range or duplicate check. An index in
                    // two combine groups is baked into both, and an out-of-range one is left for
                    // the baker to skip.
                    for (int m = 0; m < grp.members.Count; m++) claimed.Add(grp.members[m]);
                }
                else
                {
                    // A single-member "group" is just an intact mesh that happens to have a name.
                    int idx = grp.members[0];
                    // A single-member group is dropped when its index is out of range or already
                    // claimed. A later group naming an index an earlier group took loses its name
                    // and gets no file of its own.
                    if (idx >= 0 && idx < count && !claimed.Contains(idx))
                    {
                        claimed.Add(idx);
                        intactJobs.Add(idx);
                        intactNames.Add(grp.name);   // keep the group's name for the files
                    }
                }
            }
        }

        for (int i = 0; i < count; i++)
        {
            if (claimed.Contains(i)) continue;
            intactJobs.Add(i);
            // Leftover meshes use the engine's display name. UniqueName later turns repeats into
            // distinct stems.
            intactNames.Add(paintEngine.GetSubmeshDisplayName(i));
        }

        int totalJobs = combineJobs.Count + intactJobs.Count;
        // Reached only when there are no submeshes and no combine groups, because any submesh
        // becomes a leftover intact job.
        if (totalJobs == 0)
        {
            Finish(false, "Nothing to export.");
            yield break;
        }

        // One name set spans intact and combined jobs, so a group named like an intact mesh gets a
        // "_2" suffix instead of overwriting its files.
        var usedNames = new HashSet<string>();
        int done = 0;
        int wroteObjects = 0;
        int wroteCombined = 0;

        // ---------- direct intact meshes ----------
        // These export from the composite + import layout with no re-authoring.
        for (int j = 0; j < intactJobs.Count; j++)
        {
            // Cancel is honoured only between jobs. An intact mesh already being written finishes
            // first.
            if (cancelRequested) { Finish(false, "Export cancelled."); yield break; }

            int pos = intactJobs[j];
            // The fallback uses the 1-based position, so index 0 becomes "Mesh_1" when the name
            // cleans down to nothing.
            string baseName = UniqueName(SanitizeFileName(intactNames[j], "Mesh_" + (pos + 1)), usedNames);
            progressLabel = "Exporting " + baseName + "...";
            progress01 = (float)done / totalJobs;

            if (ExportIntact(pos, folderPath, baseName)) wroteObjects++;
            done++;
            yield return null;   // let a frame of progress show before the next one
        }

        // ---------- combined groups ----------
        for (int j = 0; j < combineJobs.Count; j++)
        {
            if (cancelRequested) { Finish(false, "Export cancelled."); yield break; }

            MeshGroupData grp = combineJobs[j];
            // The fallback counts combine jobs from 1, independent of intact ones, e.g. the third
            // combine group becomes "Combined_3".
            string baseName = UniqueName(SanitizeFileName(grp.name, "Combined_" + (j + 1)), usedNames);

            // Each job owns an equal slice of the bar. With 4 jobs and 2 done, a bake at 0.5 shows
            // 0.5 + 0.25 * 0.5 = 0.625.
            float jobBase = (float)done / totalJobs;
            float jobSpan = 1f / totalJobs;
            progressLabel = "Combining " + baseName + "...";
            progress01 = jobBase;

            // Route to the variant the group asks for ('rebuildUVs'): calculated UVs use the
            // atlas baker, original UVs use the keep-UVs bake.
            bool keepUV = !grp.rebuildUVs;

            // The baker publishes its mesh + texture into lastMesh/lastTexture and fires OnFinished.
            // Watch its progress (and its per-job status line) each frame until it ends.
            bakerDone = false;
            if (keepUV)
            {
                keepUVBaker.OnFinished += HandleBakerFinished;
                keepUVBaker.BeginBake(grp.members);
            }
            else
            {
                baker.OnFinished += HandleBakerFinished;
                baker.BeginBake(grp.members);
            }

            // There is no timeout. The loop relies on the baker always firing OnFinished,
            // including on cancel and on early bail-out.
            while (!bakerDone)
            {
                float bakerP = keepUV ? keepUVBaker.progress01 : baker.progress01;
                string bakerLabel = keepUV ? keepUVBaker.progressLabel : baker.progressLabel;
                progress01 = jobBase + jobSpan * Mathf.Clamp01(bakerP);
                if (!string.IsNullOrEmpty(bakerLabel))
                    progressLabel = baseName + ": " + bakerLabel;
                yield return null;
            }

            // Unhook before the next group subscribes again - a later bake must be
            // judged solely by its own flags.
            if (keepUV) keepUVBaker.OnFinished -= HandleBakerFinished;
            else        baker.OnFinished -= HandleBakerFinished;

            // A failed or cancelled group ends the whole batch. Files already written stay in the
            // folder.
            if (!bakerOk)
            {
                DestroyBakerResult();
                Finish(false, "Group '" + grp.name + "' failed: " + bakerMessage);
                yield break;
            }

            // Destroying the results must wait until the trio is written, because WriteCombined
            // reads lastMesh and lastTexture directly.
            bool wrote = WriteCombined(folderPath, baseName, keepUV);
            DestroyBakerResult();
            if (!wrote)
            {
                Finish(false, "Could not write '" + baseName + "' to the folder.");
                yield break;
            }
            wroteObjects++;
            wroteCombined++;
            // No yield here. The next combine job starts in the same frame its predecessor's files
            // are written.
            done++;
        }

        progress01 = 1f;
        // Intact meshes whose paint manager, mesh or composite is missing are skipped without
        // failing the batch, so this count can be lower than the number of jobs.
        int total = wroteObjects;
        string msg = "Exported " + total + " object" + (total == 1 ? "" : "s") + " (" + wroteCombined + " combined) to " + folderPath;
        Finish(true, msg);
    }

    // Catch the baker's OnFinished - its published result (lastMesh, lastTexture) is
    // this job's output. WriteCombined reads the results synchronously, so no extra copy is taken.
    void HandleBakerFinished(bool ok, string message)
    {
        bakerOk = ok;
        bakerMessage = message;
        bakerDone = true;
    }

    // Free whatever the bakers handed back this round - the trio's been written (or failed to), so
    // the bakers shouldn't keep hold of their meshes and textures across the batch.
    void DestroyBakerResult()
    {
        // Both bakers are cleared whichever one ran. The unused baker's result is freed too.
        if (baker != null)
        {
            if (baker.lastMesh != null) { Destroy(baker.lastMesh); baker.lastMesh = null; }
            if (baker.lastTexture != null) { Destroy(baker.lastTexture); baker.lastTexture = null; }
        }
        if (keepUVBaker != null)
        {
            if (keepUVBaker.lastMesh != null) { Destroy(keepUVBaker.lastMesh); keepUVBaker.lastMesh = null; }
            if (keepUVBaker.lastTexture != null) { Destroy(keepUVBaker.lastTexture); keepUVBaker.lastTexture = null; }
        }
    }

    // An intact mesh: the painted composite for its submesh, with the mesh's own import-time UV
    // layout exported as-is.
    bool ExportIntact(int positional, string folderPath, string baseName)
    {
        PaintManager man = paintEngine.GetPaintManagerByIndex(positional);
        if (man == null || man.ObjectForPainting == null) return false;

        Mesh src = PaintEngine.GetPaintManagerMesh(man);
        if (src == null) return false;

        // Vertices go into the model root's local space (or world space when no model root is known).
        GameObject modelRoot = (appManager != null && appManager.modelImporter != null)
            ? appManager.modelImporter.currentModel : null;
        // The paint object's local space goes through world into root-local space, so exported
        // meshes share the coordinate frame the combined bakes use.
        Matrix4x4 toRootLocal = modelRoot != null
            ? modelRoot.transform.worldToLocalMatrix * man.ObjectForPainting.transform.localToWorldMatrix
            : man.ObjectForPainting.transform.localToWorldMatrix;

        Texture2D composite = layeredExporter.GetSubmeshComposite(positional, false);
        // The composite is fetched per call and destroyed after writing, so only one mesh's
        // texture is held at a time.
        if (composite == null) return false;

        // Source polygon sizes, so the OBJ can keep the original quads/n-gons.
        int[] polygonSizes = SourcePolygons.SizesUnder(modelRoot, src, man.SubMesh);
        bool ok = WriteTrio(src, man.SubMesh, toRootLocal, composite, folderPath, baseName, polygonSizes);

        Destroy(composite);
        return ok;
    }

    // A combined group: write the baker's stashed output (the coroutine guarantees it was
    // just baked in this iteration).
    bool WriteCombined(string folderPath, string baseName, bool keepUV)
    {
        Mesh mesh = keepUV ? keepUVBaker.lastMesh : baker.lastMesh;
        Texture2D tex = keepUV ? keepUVBaker.lastTexture : baker.lastTexture;
        if (mesh == null || tex == null) return false;
        int[] polygonSizes = keepUV ? keepUVBaker.polygonSizes : baker.polygonSizes;
        // Combined meshes are already in root-local space with a single submesh, hence submesh 0
        // and the identity matrix.
        return WriteTrio(mesh, 0, Matrix4x4.identity, tex, folderPath, baseName, polygonSizes);
    }

    // Write the PNG, then the OBJ + MTL that reference it.
    bool WriteTrio(Mesh mesh, int submeshIndex, Matrix4x4 toRootLocal, Texture2D texture, string folderPath, string baseName, int[] polygonSizes)
    {
        string objPath = Path.Combine(folderPath, baseName + ".obj");
        string texFile = baseName + ".png";
        string texPath = Path.Combine(folderPath, texFile);

        // The PNG goes first so the MTL never references a file that failed to write. On failure
        // no OBJ or MTL is written.
        try { File.WriteAllBytes(texPath, texture.EncodeToPNG()); }
        catch (Exception e) { Debug.LogError("[MeshGroupExporter] PNG write failed: " + e.Message); return false; }

        // The split-face statistics are static "last" values, so they must be read straight after
        // this call, before another write.
        bool ok = MeshGroupObjWriter.WriteObjWithMtl(mesh, submeshIndex, toRootLocal,
            objPath, baseName, texFile, polygonSizes);
        // Report the kept polygons and how many were split by UV seams, so split faces never read
        // as dropped ones.
        if (ok && MeshGroupObjWriter.LastPolygonCount > 0)
            Debug.Log("[MeshGroupExporter] " + baseName + ".obj: kept " + MeshGroupObjWriter.LastPolygonCount + " quads/n-gons"
                + (MeshGroupObjWriter.LastSplitFaceCount > 0 ? ", " + MeshGroupObjWriter.LastSplitFaceCount + " split by UV seams" : "") + ".");
        return ok;
    }

    // ------------------------------------------------------------------ naming

    // Letters/digits/dash/underscore only, spaces become underscores - safe as a bare filename stem.
    public static string SanitizeFileName(string raw, string fallback)
    {
        // Null, empty, or names whose characters are all dropped fall back. For example "Arm (L)"
        // becomes "Arm_L", and "***" becomes the fallback.
        if (string.IsNullOrEmpty(raw)) return fallback;

        var sb = new StringBuilder(raw.Length);
        // Trimming happens before the conversion so that leading and trailing spaces don't become
        // underscores.
        foreach (char ch in raw.Trim())
        {
            // char.IsLetterOrDigit accepts non-ASCII letters, so accented and non-Latin names
            // survive.
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
            else if (ch == ' ') sb.Append('_');
        }
        string cleaned = sb.ToString();
        return cleaned.Length > 0 ? cleaned : fallback;
    }

    static string UniqueName(string baseName, HashSet<string> used)
    {
        string candidate = baseName;
        // Suffixes start at 2, e.g. "Arm", "Arm_2", "Arm_3". The candidate is then reserved so
        // later calls skip it.
        int n = 2;
        while (used.Contains(candidate)) candidate = baseName + "_" + (n++);
        used.Add(candidate);
        return candidate;
    }

    // ------------------------------------------------------------------ wrap-up

    void Finish(bool ok, string message)
    {
        isRunning = false;
        // On failure the message becomes the label, so the progress UI keeps showing why the batch
        // stopped.
        progressLabel = ok ? "Done" : message;
        Debug.Log("[MeshGroupExporter] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
        if (OnFinished != null) OnFinished(ok, message);
    }
}
