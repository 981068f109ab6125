/*
 * Carries out one export plan from start to finish: it validates the request, clones the plan,
 * lists the files it expects to write, creates the folder, writes the mesh in the chosen format
 * and then writes the texture set. FBX and GLB finish later through OnFinished handlers that call
 * OnMeshDone, while OBJ and STL call OnMeshDone before their start method returns. OnMeshDone runs
 * the texture step and always ends in Finish or Fail. Both clear isRunning and hand the one-shot
 * done callback a summary or error. The fields plan, done, plannedFiles, glbParts, the OBJ
 * counters and sharedReport hold the state of the single export in flight, and isRunning blocks a
 * second run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XDPaint;

namespace JalnoNor.Export
{
    /// <summary>
    /// Performs an <see cref="ExportPlan"/>: the mesh file (FBX and GLB report back through an event,
    /// OBJ and STL finish within the call) and then the chosen texture set.
    /// </summary>
    public class ExportPlanRunner : MonoBehaviour
    {
        /// <summary>
        /// References set in the inspector may be null; most steps check the one they need and fail
        /// with a "not wired" message instead of throwing.
        /// </summary>
        public AppManager appManager;
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public LayeredTextureExporter layeredExporter;
        public PbrExporter pbrExporter;
        public SharedTextureMerger sharedMerger;
        public TextureExportLink exportLink;
        public ExportDirtyTracker exportDirty;
        public FbxSceneExporter fbxExporter;
        public JalnoNor.Gltf.GlbSceneExporter glbExporter;
        public MeasureState measureState;
        public StatusBarController statusBar;

        /// <summary>
        /// Set only after validation and folder creation succeed, and cleared only by Finish or
        /// Fail, so Run refuses to start while a mesh export is still pending.
        /// </summary>
        public bool isRunning;
        /// <summary>
        /// Holds the success summary from Finish or the bare failure message from Fail, whichever
        /// ran last.
        /// </summary>
        public string lastSummary = "";

        // Working state of the one export in flight.
        ExportPlan plan;
        /// <summary>
        /// One-shot completion callback; Finish and Fail copy it and null it before invoking, so it
        /// fires at most once per run.
        /// </summary>
        System.Action<bool, string> done;
        /// <summary>
        /// Computed in Run before anything is written; Finish uses it for the summary text and the
        /// dirty marker.
        /// </summary>
        List<string> plannedFiles;
        /// <summary>
        /// Kept across the asynchronous GLB export so its handler can destroy the baked composite
        /// textures once the file is written.
        /// </summary>
        List<JalnoNor.Gltf.GlbExportPart> glbParts;

        // OBJ diagnostics for the summary line
        int objPolygons;
        /// <summary>
        /// Reset in Run and filled only after a successful OBJ write, so other formats never show
        /// stale counts.
        /// </summary>
        int objSplitFaces;

        // ---------------------------------------------------- entry

        /// <summary>
        /// Start an export. Returns false when nothing could start; a mesh step that fails to start also
        /// reports through <paramref name="onDone"/>. Otherwise <paramref name="onDone"/> fires exactly once,
        /// on mesh or texture failure and on success. The callback gets the user-facing summary line.
        /// </summary>
        public bool Run(ExportPlan p, System.Action<bool, string> onDone)
        {
            // These early refusals return false without touching onDone, so the caller learns of
            // them only from the return value and the status bar.
            if (isRunning) { Report("An export is already running.", true); return false; }
            if (p == null || !p.WritesAnything())
            { Report("Nothing to export - pick a mesh format or tick Export textures.", true); return false; }
            if (string.IsNullOrEmpty(p.folder)) { Report("Pick a destination first.", true); return false; }
            if (paintEngine == null || !paintEngine.isPainting)
            { Report("Load a model first.", true); return false; }

            // The run works on a clone, so a caller that edits its plan while FBX or GLB is still
            // writing does not change this export; a missing stem is filled in only on the clone.
            plan = p.Clone();
            if (string.IsNullOrEmpty(plan.stem)) plan.stem = ModelName();
            done = onDone;
            objPolygons = 0;
            objSplitFaces = 0;
            // Cleared here because only the shared texture export sets it, and Finish would
            // otherwise append a report from an earlier run.
            sharedReport = "";

            // The summary states what will be written, computed up front.
            plannedFiles = ExportPlanFileList.Files(plan, layeredExporter, pbrExporter, ModelName());

            // A folder that cannot be created ends the run before isRunning is set, so nothing
            // needs undoing.
            try { if (!Directory.Exists(plan.folder)) Directory.CreateDirectory(plan.folder); }
            catch (Exception e) { Report("Cannot create folder: " + e.Message, true); return false; }

            isRunning = true;
            // With no mesh format, the texture step runs directly; Run still returns true because
            // any texture failure is reported through onDone.
            if (plan.meshFormat == MeshExportFormat.None) { OnMeshDone(true, ""); return true; }
            // StartMesh returns false only after Fail has already reported to onDone.
            return StartMesh();
        }

        // ---------------------------------------------------- mesh

        bool SharedActive()
        {
            // Shared textures apply only when both flags are ticked, both helpers are wired and
            // the merger says it can merge; OnMeshDone warns when the flag was asked for but this
            // is false.
            return plan != null && plan.sharedTexture && plan.exportTextures
                && pbrExporter != null && sharedMerger != null && sharedMerger.CanMerge();
        }

        string MeshPath()
        {
            // The mesh file falls back to the model name when the stem is the mesh-names stem; for
            // example stem "Robot" with extension "obj" gives folder/Robot.obj.
            string stem = ExportFileNamer.IsMeshNamesStem(plan.stem) ? ModelName() : plan.stem;
            stem = TextureExporter.SanitizeFilename(stem);
            return Path.Combine(plan.folder, stem + "." + ExportPlan.MeshExtension(plan.meshFormat));
        }

        bool StartMesh()
        {
            string path = MeshPath();
            switch (plan.meshFormat)
            {
                case MeshExportFormat.Fbx: return StartFbx(path);
                case MeshExportFormat.Glb: return StartGlb(path);
                case MeshExportFormat.Obj: return WriteObj(path);
                case MeshExportFormat.Stl: return WriteStl(path);
                // Fail has already told the caller, so false here only means the start did not
                // happen.
                default: Fail("Unknown mesh format."); return false;
            }
        }

        // FbxSceneExporter reports through an event and returns before the file is written.
        System.Action<bool, string> fbxHandler;

        /// <summary>
        /// The FBX exporter is shared, so its settings and handler are set fresh on every run
        /// before the call.
        /// </summary>
        bool StartFbx(string path)
        {
            if (fbxExporter == null) { Fail("FBX export is not wired."); return false; }
            if (fbxExporter.isRunning) { Fail("An FBX export is already running."); return false; }

            GameObject model = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (model == null) { Fail("Load a model first."); return false; }

            fbxExporter.exportSceneRig = plan.includeSceneRig;
            if (fbxExporter.materialSwap != null)
                fbxExporter.materialSwap.sharedTexture = SharedActive();
            // No full-mesh weld: the model is exported as it sits on screen.
            fbxExporter.mergeVertices = false;

            // Detaching any earlier handler first keeps a single subscription, so one OnFinished
            // cannot call OnMeshDone twice.
            if (fbxHandler != null) fbxExporter.OnFinished -= fbxHandler;
            // The handler unsubscribes itself and clears the field before continuing, so a later
            // FBX export started elsewhere does not reach this runner.
            fbxHandler = (ok, msg) =>
            {
                fbxExporter.OnFinished -= fbxHandler;
                fbxHandler = null;
                OnMeshDone(ok, ok ? "" : "FBX: " + msg);
            };
            fbxExporter.OnFinished += fbxHandler;

            // Measured size: bake the scale from the live MeasureState into this export and restore it afterwards.
            float applied = ExportMeasuredScale.MetersPerUnit(measureState);
            Vector3 scaleBefore = model.transform.localScale;
            // Approximately avoids touching the transform when the factor is 1.
            bool scaled = !Mathf.Approximately(applied, 1f);

            // The restore runs in a finally block so a throwing ExportGameObject does not leave the model scaled.
            try
            {
                if (scaled) model.transform.localScale = scaleBefore * applied;
                fbxExporter.ExportGameObject(model, path);
            }
            catch (Exception e)
            {
                // On a throw the handler is removed so a late OnFinished cannot call OnMeshDone
                // after Fail has already ended the run.
                if (fbxHandler != null) fbxExporter.OnFinished -= fbxHandler;
                fbxHandler = null;
                Fail("FBX: " + e.Message);
                return false;
            }
            finally
            {
                if (scaled) model.transform.localScale = scaleBefore;
            }
            return true;
        }

        bool StartGlb(string path)
        {
            if (glbExporter == null) { Fail("GLB export is not wired."); return false; }

            // GLB is the only format that bakes composites; it also applies the measured scale.
            glbParts = BuildParts(true, true, out int hidden);
            if (glbParts.Count == 0) { Fail("Nothing to export: every submesh is hidden or empty."); return false; }

            // Same self-removing handler pattern as FBX; the handler frees the parts' textures
            // before OnMeshDone runs.
            if (glbHandler != null) glbExporter.OnFinished -= glbHandler;
            glbHandler = (ok, msg) =>
            {
                glbExporter.OnFinished -= glbHandler;
                glbHandler = null;
                // The export composites are ours to destroy now the file is written.
                DestroyPartTextures(glbParts);
                glbParts = null;
                OnMeshDone(ok, ok ? "" : "GLB: " + msg);
            };
            glbExporter.OnFinished += glbHandler;
            // BeginExport returns before the file is done; the result arrives only through
            // glbHandler.
            glbExporter.BeginExport(RootName(), glbParts, path);
            return true;
        }

        System.Action<bool, string> glbHandler;

        bool WriteObj(string path)
        {
            // OBJ takes geometry at measured scale with no baked textures; materials reference
            // texture files by name instead.
            List<JalnoNor.Gltf.GlbExportPart> parts = BuildParts(false, true, out int hidden);
            if (parts.Count == 0) { Fail("Nothing to export: every submesh is hidden or empty."); return false; }

            // Texture file each part's material points at, when merged composites cover every submesh.
            var textureFiles = new List<string>();
            // Texture references are written only when merged composite PNGs for all submeshes are
            // exported; otherwise textureFiles stays empty.
            bool mergedComposites = plan.exportTextures && !plan.pbrSet && plan.merge && plan.allSubmeshes;
            if (mergedComposites && SharedActive())
            {
                // With a shared image every part points at the same composite file name.
                string shared = ExportFileNamer.Compose(plan.stem, NamingConventionCatalog.CompositeSuffix(plan.naming), ModelName())
                    + "." + TextureFileFormats.Extension(plan.format);
                for (int i = 0; i < parts.Count; i++) textureFiles.Add(shared);
            }
            else if (mergedComposites)
            {
                var suffixes = new List<string>();
                // Per-submesh names are used only when the planned suffix count equals the part
                // count, so suffixes[i] lines up with parts[i]; on any mismatch the list stays
                // empty.
                if (layeredExporter != null && layeredExporter.PlanSuffixes(true, true, suffixes, out _, out string baseName)
                    && suffixes.Count == parts.Count)
                {
                    string compositeSuffix = NamingConventionCatalog.CompositeSuffix(plan.naming);
                    string extension = TextureFileFormats.Extension(plan.format);
                    for (int i = 0; i < suffixes.Count; i++)
                        textureFiles.Add(ExportFileNamer.Compose(plan.stem, suffixes[i] + compositeSuffix, baseName) + "." + extension);
                }
            }

            List<PbrSubmeshFiles> pbrFiles = null;
            // For PBR sets each part gets its planned file set, looked up by its positional index,
            // not by its list index.
            if (plan.exportTextures && plan.pbrSet && pbrExporter != null)
            {
                string extension = TextureFileFormats.Extension(plan.format);
                pbrFiles = new List<PbrSubmeshFiles>(parts.Count);
                for (int i = 0; i < parts.Count; i++)
                    pbrFiles.Add(pbrExporter.PlanSubmesh(plan.naming, parts[i].positional, plan.stem, ModelName(), extension, SharedActive()));
            }

            // Source polygons from the loaded model let the writer keep quads and n-gons, which
            // the summary reports as kept or split by UV seams.
            List<SourcePolygons> polygons = SourcePolygons.Under(appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null);
            bool ok = ObjSceneWriter.Write(path, parts, textureFiles, pbrFiles, polygons);
            // Counts are read from the writer's static results after the call and are zero on
            // failure.
            objPolygons = ok ? ObjSceneWriter.LastPolygonCount : 0;
            objSplitFaces = ok ? ObjSceneWriter.LastSplitFaceCount : 0;
            OnMeshDone(ok, ok ? "" : "OBJ: " + ObjSceneWriter.LastError);
            // Returns true even on a failed write because OnMeshDone has already routed the
            // failure through Fail.
            return true;
        }

        bool WriteStl(string path)
        {
            // STL carries the measured size as millimetres per unit, so the parts stay unscaled.
            List<JalnoNor.Gltf.GlbExportPart> parts = BuildParts(false, false, out int hidden);
            if (parts.Count == 0) { Fail("Nothing to export: every submesh is hidden or empty."); return false; }

            // A negative count signals failure; the measured size is passed as millimetres per
            // unit instead of being baked into the parts.
            int written = AlsavanStlWriter.Write(path, parts, ExportMeasuredScale.MmPerUnit(measureState));
            OnMeshDone(written >= 0, written >= 0 ? "" : "STL: " + AlsavanStlWriter.LastError);
            return true;
        }

        /// <summary>
        /// Positional mesh parts for OBJ / GLB / STL. Only GLB bakes the composites
        /// (<paramref name="withComposites"/>); STL skips the measured scale.
        /// </summary>
        List<JalnoNor.Gltf.GlbExportPart> BuildParts(bool withComposites, bool applyMeasuredScale, out int hiddenCount)
        {
            // Counts only submeshes hidden by the layer manager; submeshes skipped for a missing
            // paint manager, object or mesh are not counted.
            hiddenCount = 0;
            var parts = new List<JalnoNor.Gltf.GlbExportPart>();
            if (paintEngine == null) return parts;

            GameObject model = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;

            float uniform = applyMeasuredScale ? ExportMeasuredScale.MetersPerUnit(measureState) : 1f;
            bool uniformScaled = !Mathf.Approximately(uniform, 1f);
            Matrix4x4 scaleMatrix = Matrix4x4.Scale(Vector3.one * uniform);

            // Loops over positional indices; part.positional keeps the original index, so if
            // submesh 1 is hidden, parts[1].positional is 2.
            int count = paintEngine.GetSubmeshCount();
            for (int i = 0; i < count; i++)
            {
                if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i))
                { hiddenCount++; continue; }

                PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
                if (pm == null || pm.ObjectForPainting == null) continue;

                Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
                if (mesh == null) continue;

                Matrix4x4 local;
                // Expresses each submesh relative to the model root, so the file matches the
                // model's own space; without a model it falls back to world space.
                if (model != null)
                    local = model.transform.worldToLocalMatrix * pm.ObjectForPainting.transform.localToWorldMatrix;
                else
                    local = pm.ObjectForPainting.transform.localToWorldMatrix;

                // The scale is applied on the left, so it scales about the model origin after
                // placement.
                if (uniformScaled)
                    local = scaleMatrix * local;

                Texture2D composite = null;
                // Composites created here belong to the parts and are destroyed by
                // DestroyPartTextures once the GLB is written.
                if (withComposites && layeredExporter != null)
                    composite = layeredExporter.GetSubmeshComposite(i, false);

                // Display names are sanitized with "Submesh" plus the index as the fallback, for
                // example "Submesh3".
                string name = MeshGroupExporter.SanitizeFileName(paintEngine.GetSubmeshDisplayName(i), "Submesh" + i);
                var part = JalnoNor.Gltf.GlbExportPart.FromSubmesh(name, mesh, pm.SubMesh, local, composite);
                part.positional = i;
                parts.Add(part);
            }
            return parts;
        }

        static void DestroyPartTextures(List<JalnoNor.Gltf.GlbExportPart> parts)
        {
            if (parts == null) return;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] != null && parts[i].texture != null)
                {
                    // Destroys each composite and drops the reference so a second call on the same
                    // list does nothing.
                    UnityEngine.Object.Destroy(parts[i].texture);
                    parts[i].texture = null;
                }
            }
        }

        string RootName()
        {
            // Root name comes from the model GameObject and falls back to "Model", while ModelName
            // comes from the app manager and falls back to "Texture".
            return appManager != null && appManager.modelImporter != null
                && appManager.modelImporter.currentModel != null
                ? MeshGroupExporter.SanitizeFileName(appManager.modelImporter.currentModel.name, "Model")
                : "Model";
        }

        string ModelName()
        {
            return appManager != null && !string.IsNullOrEmpty(appManager.currentModelName)
                ? appManager.currentModelName : "Texture";
        }

        void OnMeshDone(bool ok, string error)
        {
            // A mesh failure ends the run here, so no textures are written.
            if (!ok) { Fail(string.IsNullOrEmpty(error) ? "Mesh export failed." : error); return; }
            if (plan.meshFormat != MeshExportFormat.None)
                FolderRouter.RecordUse(FolderPurpose.ExportModel, MeshPath());

            if (!plan.exportTextures) { Finish(true); return; }

            bool ok2;
            bool sharedActive = SharedActive();
            // Only a warning; the run continues and writes the non-shared texture set below.
            if (plan.sharedTexture && !sharedActive)
                Report("Shared image set skipped - this model has one paintable submesh.", false);

            if (sharedActive)
            {
                // The shared export fills sharedReport, which Finish appends to the summary.
                ok2 = pbrExporter.ExportSharedToFolder(sharedMerger, plan.pbrSet, plan.naming,
                    plan.folder, plan.stem, plan.format, ModelName(), out sharedReport);
            }
            else if (plan.pbrSet)
            {
                if (pbrExporter == null) { Fail("PBR export is not wired."); return; }
                ok2 = pbrExporter.ExportSetToFolder(plan.naming, plan.folder, plan.stem, plan.format);
            }
            else
            {
                if (layeredExporter == null) { Fail("Texture export is not wired."); return; }
                ok2 = layeredExporter.ExportToFolder(plan.allSubmeshes, plan.merge,
                    plan.folder, plan.stem, plan.format, NamingConventionCatalog.CompositeSuffix(plan.naming));
            }
            // Any texture exporter returning false fails the whole run, even though the mesh may
            // already be on disk.
            if (!ok2) { Fail("Texture export failed - see the log."); return; }

            FolderRouter.RecordUse(FolderPurpose.ExportTexture, plan.folder);
            Finish(true);
        }

        // ---------------------------------------------------- result

        void Finish(bool ok)
        {
            // Cleared first, so a callback that starts a new export is not refused.
            isRunning = false;

            // Arm the export link only for a composite-PNG export that keeps the link; PBR sets and
            // shared image sets are skipped.
            if (exportLink != null)
            {
                // The link is armed only for composite PNG exports; with keepLink set on a PBR or
                // shared export, the existing link is left alone, neither armed nor cleared.
                bool trackingApplies = plan.exportTextures && !plan.pbrSet && !plan.sharedTexture;
                if (plan.keepLink && trackingApplies)
                    exportLink.Arm(plan.folder, plan.stem, plan.allSubmeshes, plan.merge, plan.format);
                else if (!plan.keepLink)
                    exportLink.Clear();
            }

            // Marks the first planned file plus a count of the rest, for example three files give
            // folder/first (+2).
            if (exportDirty != null && plannedFiles != null && plannedFiles.Count > 0)
                exportDirty.MarkExported(Path.Combine(plan.folder, plannedFiles[0])
                    + (plannedFiles.Count > 1 ? " (+" + (plannedFiles.Count - 1) + ")" : ""));

            // Name what was actually written (plannedFiles), not a generic "textures".
            string summary = "Exported " + ExportPlanFileList.Describe(plannedFiles, 6).Substring(7) + " to " + plan.folder;
            if (plan.meshFormat == MeshExportFormat.Stl) summary += " (STL: geometry only, mm)";
            if (plan.sharedTexture && !string.IsNullOrEmpty(sharedReport)) summary += " (" + sharedReport + ")";
            // The measured-size note appears only when a mesh was written and a measurement
            // exists.
            if (plan.meshFormat != MeshExportFormat.None && ExportMeasuredScale.HasMeasure(measureState))
                summary += " (at measured size, " + ExportMeasuredScale.MmPerUnit(measureState).ToString("0.###")
                         + " mm/unit from " + ExportMeasuredScale.SourceName(measureState) + ")";
            if (plan.meshFormat == MeshExportFormat.Obj && objPolygons > 0)
            {
                summary += " (" + objPolygons + " quads/n-gons kept" + (objSplitFaces > 0 ? ", " + objSplitFaces + " split by UV seams" : "") + ")";
            }
            if (plan.meshFormat == MeshExportFormat.Fbx && fbxExporter != null
                && !string.IsNullOrEmpty(fbxExporter.lastMaterialReport))
            {
                summary += " (FBX: " + fbxExporter.lastMaterialReport + ")";
            }
            lastSummary = summary;
            Report(summary, false);

            // The callback is taken and nulled before it runs, so it fires once and sees the
            // runner already idle.
            var cb = done;
            done = null;
            if (cb != null) cb(true, summary);
        }

        void Fail(string message)
        {
            isRunning = false;
            lastSummary = message;
            Report("Export failed: " + message, true);
            // Same one-shot hand-off as Finish, with false and the bare message without the
            // "Export failed" prefix.
            var cb = done;
            done = null;
            if (cb != null) cb(false, message);
        }

        void Report(string message, bool isError)
        {
            // Errors go to the log as warnings; the status bar shows the latest message either
            // way.
            if (isError) Debug.LogWarning("[ExportPlanRunner] " + message);
            else Debug.Log("[ExportPlanRunner] " + message);
            if (statusBar != null) statusBar.SetStatus(message);
        }

        /// <summary>
        /// Set only by the shared texture export and reset at the start of each run.
        /// </summary>
        string sharedReport = "";
    }
}
