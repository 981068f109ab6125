using System.Collections.Generic;
using TriLibCore.SFB;
using UnityEngine;
using XDPaint;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// File > Export > glTF: collects the visible submeshes with their painted composites, asks for
    /// a path and hands them to the <see cref="GlbSceneExporter"/>.
    /// </summary>
    public class GlbExportRunner : MonoBehaviour
    {
        [Tooltip("Supplies the current model.")]
        public AppManager appManager;
        [Tooltip("Supplies the submeshes and their paint managers.")]
        public PaintEngine paintEngine;
        [Tooltip("Hidden submeshes are left out.")]
        public LayerManager layerManager;
        [Tooltip("Bakes each submesh's painted composite.")]
        public LayeredTextureExporter layeredExporter;
        [Tooltip("Writes the file.")]
        public GlbSceneExporter glbExporter;
        [Tooltip("Shows progress and results.")]
        public StatusBarController statusBar;

        System.Action<bool, string> finishedHandler;

        /// <summary>Asks for a .glb path and exports the painted model to it.</summary>
        public void Run()
        {
            if (glbExporter == null) { Report("GLB export is not available (no exporter wired)."); return; }
            if (glbExporter.isRunning) { Report("A GLB export is already running."); return; }
            if (paintEngine == null || !paintEngine.isPainting) { Report("Load a model first."); return; }

            ItemWithStream chosen = NativeDialogs.SaveFilePanel("Export Model as glTF (GLB)", FolderRouter.Start(FolderPurpose.ExportModel), RootName(), "glb");
            if (chosen == null || string.IsNullOrEmpty(chosen.Name)) { Report("GLB export cancelled."); return; }
            string path = SaveFileExtension.Ensure(chosen.Name, "glb");
            FolderRouter.RecordUse(FolderPurpose.ExportModel, path);

            List<GlbExportPart> parts = BuildParts(out int hidden);
            if (parts.Count == 0)
            {
                DestroyTextures(parts);
                Report("Nothing to export: every submesh is hidden or empty.");
                return;
            }
            finishedHandler = (ok, message) =>
            {
                glbExporter.OnFinished -= finishedHandler;
                finishedHandler = null;
                DestroyTextures(parts);
                Report(ok && hidden > 0 ? message + " " + hidden + " hidden submesh" + (hidden == 1 ? " was" : "es were") + " left out." : message);
            };
            glbExporter.OnFinished += finishedHandler;
            Report("Exporting GLB...");
            glbExporter.BeginExport(RootName(), parts, path);
        }

        /// <summary>
        /// One part per visible submesh, in the model root's space, with its painted composite
        /// (owned by the caller: free with <see cref="DestroyTextures"/>).
        /// </summary>
        public List<GlbExportPart> BuildParts(out int hiddenCount)
        {
            hiddenCount = 0;
            var parts = new List<GlbExportPart>();
            if (paintEngine == null) return parts;
            GameObject model = CurrentModel();
            int count = paintEngine.GetSubmeshCount();
            for (int i = 0; i < count; i++)
            {
                if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) { hiddenCount++; continue; }
                PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
                if (pm == null || pm.ObjectForPainting == null) continue;
                Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
                if (mesh == null) continue;
                Matrix4x4 toRoot = model != null
                    ? model.transform.worldToLocalMatrix * pm.ObjectForPainting.transform.localToWorldMatrix
                    : pm.ObjectForPainting.transform.localToWorldMatrix;
                Texture2D composite = layeredExporter != null ? layeredExporter.GetSubmeshComposite(i, false) : null;
                string name = MeshGroupExporter.SanitizeFileName(paintEngine.GetSubmeshDisplayName(i), "Submesh" + i);
                var part = GlbExportPart.FromSubmesh(name, mesh, pm.SubMesh, toRoot, composite);
                part.positional = i;
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>Frees the composites <see cref="BuildParts"/> made.</summary>
        public void DestroyTextures(List<GlbExportPart> parts)
        {
            if (parts == null) return;
            foreach (var part in parts)
            {
                if (part == null || part.texture == null) continue;
                Destroy(part.texture);
                part.texture = null;
            }
        }

        /// <summary>The file-safe name of the current model, or "Model".</summary>
        public string RootName()
        {
            GameObject model = CurrentModel();
            return model != null ? MeshGroupExporter.SanitizeFileName(model.name, "Model") : "Model";
        }

        GameObject CurrentModel()
        {
            return appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
        }

        void Report(string message)
        {
            Debug.Log("[GlbExportRunner] " + message);
            if (statusBar != null) statusBar.SetStatus(message);
        }
    }
}
