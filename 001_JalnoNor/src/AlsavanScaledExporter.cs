/*
 * Finds a millimetres-per-unit scale and writes the current model's visible submeshes to STL, GLB
 * or FBX at that scale. ScaleReady guards every export, and ActiveMmPerUnit supplies the factor.
 * STL and FBX take their parts from GatherBareParts, which returns visible submeshes in
 * model-local space with no textures. GLB takes them from the runner's BuildParts instead, and
 * those parts carry textures that must be destroyed afterwards. GLB and FBX finish asynchronously:
 * each export stores a one-shot handler in a field, subscribes it to the exporter's OnFinished,
 * and the handler removes itself when it runs; OnDestroy removes any that are still pending.
 */
using System.Collections.Generic;
using TriLibCore.SFB;
using UnityEngine;
using XDPaint;
using JalnoNor.Gltf;
using JalnoNor.Grass;

/// <summary>
/// Exports the scene at true scale using a mm-per-Unity-unit factor.
///
/// The factor comes from the Measure-tab resize when one is active, otherwise
/// from the Alsavan measurement.  STL (.stl) is written in millimetres as
/// geometry only.  GLB (.glb) is written in metres and keeps the baked
/// textures and UV mapping.  FBX (.fbx) goes through the dedicated
/// <see cref="FbxSceneExporter"/> as geometry only, scaled to metres per unit.
/// </summary>
public class AlsavanScaledExporter : MonoBehaviour
{
    public AlsavanMeasurement measurement;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public GlbExportRunner glbExportRunner;
    public GlbSceneExporter glbExporter;
    public FbxSceneExporter fbxExporter;   // scaled FBX goes through this writer
    public StatusBarController statusBar;
    public MeasureState measureState; // Measure-kit scale authority (may be absent).

    /// <summary>
    /// The pending finish callbacks are kept in fields so each lambda can unsubscribe itself by
    /// reference, and so OnDestroy can remove one if the exporter never reports completion.
    /// </summary>
    private System.Action<bool, string> finishedHandler;
    private System.Action<bool, string> fbxFinishedHandler;

    // The scale in force right now: the Measure kit's calibrated factor when the
    // model was resized there, otherwise the Alsavan measurement's factor.
    public float ActiveMmPerUnit()
    {
        // The Measure kit wins whenever it reports a resize; the Alsavan measurement is only the
        // fallback.
        if (measureState != null && measureState.ExportResized())
            return measureState.exportMmPerUnit;
        // Returns 0 when no source is wired; callers treat a non-positive factor as "no scale".
        if (measurement == null) return 0f;
        return measurement.MmPerUnit();
    }

    /// <summary>
    /// Uses the same test as ActiveMmPerUnit, so ScaleReady always validates the source the factor
    /// will actually come from.
    /// </summary>
    public bool UsingMeasureScale()
    {
        return measureState != null && measureState.ExportResized();
    }

    public bool ScaleReady()
    {
        // On the Measure path a resize flag is not enough on its own: a loaded model and a
        // positive factor are also required.
        if (UsingMeasureScale())
            return measureState.ModelLoaded() && measureState.exportMmPerUnit > 0f;
        return measurement != null && measurement.ExportReady();
    }

    string NotReadyMessage()
    {
        // With no Measure kit wired, only the Alsavan path can supply a scale, so the message names
        // just that path.
        if (measureState == null)
            return "Finish the Alsavan measurement first - the bar says the next step.";
        return "Set the export scale first - calibrate in Measure and press Resize, or finish the Alsavan measurement.";
    }

    // Live readout of the model's size if exported now (scaled, in mm).
    public Vector3 ScaledBoundsMm()
    {
        float k = ActiveMmPerUnit();
        // The negated comparison also rejects NaN, because any comparison with NaN is false.
        if (!(k > 0f) || glbExportRunner == null) return Vector3.zero;
        int hidden;
        List<GlbExportPart> parts = GatherBareParts(out hidden);
        if (parts.Count == 0) return Vector3.zero;

        // Min and max start at opposite extremes so that the first transformed corner sets both of
        // them.
        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        for (int p = 0; p < parts.Count; p++)
        {
            Mesh mesh = parts[p].mesh;
            if (mesh == null) continue;
            Bounds b = mesh.bounds; // mesh-local bounds: 8 corners through toRootLocal
            // Each bit of c picks min or max on one axis; c = 5 (binary 101) gives (max.x, min.y,
            // max.z). Transforming all eight corners keeps the extent correct when toRootLocal
            // rotates the part.
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = new Vector3(
                    (c & 1) == 0 ? b.min.x : b.max.x,
                    (c & 2) == 0 ? b.min.y : b.max.y,
                    (c & 4) == 0 ? b.min.z : b.max.z);
                Vector3 W = parts[p].toRootLocal.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, W);
                max = Vector3.Max(max, W);
            }
        }
        // If every part had a null mesh, min is still above max, and a zero size is returned
        // instead of a negative one.
        if (min.x > max.x) return Vector3.zero;
        // Example: an extent of 2 x 1 x 0.5 units at k = 25 mm/unit reads as 50 x 25 x 12.5 mm.
        return (max - min) * k;
    }

    public void ExportStl()
    {
        if (!ScaleReady()) { Report(NotReadyMessage()); return; }
        // STL receives the raw millimetre factor; the writer multiplies the transformed positions
        // by it.
        float k = ActiveMmPerUnit();

        int hidden;
        List<GlbExportPart> wsParts = GatherBareParts(out hidden);
        if (wsParts.Count == 0)
        {
            Report("Nothing to export: every submesh is hidden or empty.");
            return;
        }

        string folder = FolderRouter.Start(FolderPurpose.ExportModel);
        ItemWithStream chosen = NativeDialogs.SaveFilePanel(
            "Export Scaled Model (STL, millimeters)", folder, DefaultName(), "stl");
        // A null result or an empty name means the dialog was dismissed.
        if (chosen == null || string.IsNullOrEmpty(chosen.Name))
        {
            Report("STL export cancelled.");
            return;
        }

        string path = SaveFileExtension.Ensure(chosen.Name, "stl");
        FolderRouter.RecordUse(FolderPurpose.ExportModel, path);

        int tris = AlsavanStlWriter.Write(path, wsParts, k);
        // A negative count signals failure, and the writer leaves the reason in LastError.
        if (tris < 0)
        {
            Report("STL export failed: " + AlsavanStlWriter.LastError);
            return;
        }

        string msg = "Exported " + System.IO.Path.GetFileName(path) + " at " + SizeText() +
                     " (" + tris + " triangles, mm)";
        // One hidden submesh gives "1 hidden submesh was left out"; three give "3 hidden submeshes
        // were left out".
        if (hidden > 0) msg += ". " + hidden + " hidden submesh" +
                               (hidden == 1 ? " was" : "es were") + " left out";
        Report(msg + ".");
    }

    public void ExportGlb()
    {
        if (!ScaleReady()) { Report(NotReadyMessage()); return; }
        if (glbExportRunner == null || glbExporter == null)
        {
            Report("GLB export is not available (no exporter wired).");
            return;
        }
        // Only one GLB export may run at a time, since a second one would overwrite
        // finishedHandler.
        if (glbExporter.isRunning) { Report("A GLB export is already running."); return; }

        // mm per unit -> metres per unit.
        float k = ActiveMmPerUnit() / 1000f;

        string folder = FolderRouter.Start(FolderPurpose.ExportModel);
        ItemWithStream chosen = NativeDialogs.SaveFilePanel(
            "Export Scaled Model (GLB, meters)", folder, DefaultName(), "glb");
        if (chosen == null || string.IsNullOrEmpty(chosen.Name))
        {
            Report("GLB export cancelled.");
            return;
        }

        string path = SaveFileExtension.Ensure(chosen.Name, "glb");
        FolderRouter.RecordUse(FolderPurpose.ExportModel, path);

        int hidden;
        // These parts can own textures, so they are released even on the empty early return.
        List<GlbExportPart> parts = glbExportRunner.BuildParts(out hidden);
        if (parts.Count == 0)
        {
            glbExportRunner.DestroyTextures(parts);
            Report("Nothing to export: every submesh is hidden or empty.");
            return;
        }

        // All parts are in Unity space: scale once.
        Matrix4x4 scale = Matrix4x4.Scale(Vector3.one * k);
        for (int i = 0; i < parts.Count; i++)
            if (parts[i] != null)
                parts[i].toRootLocal = scale * parts[i].toRootLocal;

        // The size text is captured before the export starts and stays in millimetres whatever
        // units the file uses.
        string size = SizeText();
        // Locals are captured by the lambda, so the handler frees exactly this export's parts and
        // reports this export's hidden count.
        List<GlbExportPart> owned = parts;
        int hiddenCount = hidden;
        finishedHandler = delegate (bool success, string message)
        {
            // The handler detaches itself first so it cannot fire again for a later export.
            if (glbExporter != null) glbExporter.OnFinished -= finishedHandler;
            finishedHandler = null;
            // Textures are destroyed only once the exporter reports it has finished, not when
            // BeginExport returns.
            if (glbExportRunner != null) glbExportRunner.DestroyTextures(owned);

            string msg = message;
            if (success)
            {
                msg += " Scaled to " + size + " (GLB meters).";
                if (hiddenCount > 0) msg += " " + hiddenCount + " hidden submesh" +
                                           (hiddenCount == 1 ? " was" : "es were") + " left out.";
            }
            Report(msg);
        };
        // Subscribing before BeginExport means a completion raised during that call is still
        // caught.
        glbExporter.OnFinished += finishedHandler;

        Report("Exporting scaled GLB...");
        glbExporter.BeginExport(glbExportRunner.RootName(), parts, path);
    }


    // Scaled FBX goes through the FbxSceneExporter, geometry only.
    public void ExportFbx()
    {
        if (!ScaleReady()) { Report(NotReadyMessage()); return; }
        if (fbxExporter == null)
        {
            Report("FBX export is not available (no exporter wired).");
            return;
        }
        if (fbxExporter.isRunning) { Report("An FBX export is already running."); return; }

        // The scaled export carries no scene rig.
        fbxExporter.exportSceneRig = false;

        // mm per unit -> metres per unit.
        float k = ActiveMmPerUnit() / 1000f;

        int hidden;
        List<GlbExportPart> bareParts = GatherBareParts(out hidden);
        // This emptiness check comes before the save dialog, so the user is not asked for a path
        // when nothing would be written.
        if (bareParts.Count == 0)
        {
            Report("Nothing to export: every submesh is hidden or empty.");
            return;
        }

        string folder = FolderRouter.Start(FolderPurpose.ExportModel);
        ItemWithStream chosen = NativeDialogs.SaveFilePanel(
            "Export Scaled Model (FBX, centimeters)", folder, DefaultName(), "fbx");
        if (chosen == null || string.IsNullOrEmpty(chosen.Name))
        {
            Report("FBX export cancelled.");
            return;
        }

        string path = SaveFileExtension.Ensure(chosen.Name, "fbx");
        FolderRouter.RecordUse(FolderPurpose.ExportModel, path);

        // The bare parts are in model-local Unity space; scale once.
        Matrix4x4 scale = Matrix4x4.Scale(Vector3.one * k);
        List<FbxExportPart> parts = new List<FbxExportPart>();
        for (int i = 0; i < bareParts.Count; i++)
        {
            GlbExportPart src = bareParts[i]; // fields: name, mesh, submeshIndex, toRootLocal
            if (src == null) continue;
            // The scaled matrix is passed in directly; the source parts from GatherBareParts are
            // left untouched.
            parts.Add(FbxExportPart.FromSubmesh(src.name, src.mesh, src.submeshIndex,
                                                scale * src.toRootLocal, null));
        }

        string size = SizeText();
        int hiddenCount = hidden;
        fbxFinishedHandler = delegate (bool success, string message)
        {
            if (fbxExporter != null) fbxExporter.OnFinished -= fbxFinishedHandler;
            fbxFinishedHandler = null;

            string msg = message;
            if (success)
            {
                msg += " Scaled to " + size + " (FBX centimeters, geometry only).";
                if (hiddenCount > 0) msg += " " + hiddenCount + " hidden submesh" +
                                           (hiddenCount == 1 ? " was" : "es were") + " left out.";
            }
            Report(msg);
        };
        fbxExporter.OnFinished += fbxFinishedHandler;

        Report("Exporting scaled FBX...");
        // Without a GLB runner the root node is named after the default file name instead.
        fbxExporter.ExportParts(glbExportRunner != null ? glbExportRunner.RootName()
                                                        : DefaultName(), parts, path);
    }

    // Unsubscribes any finish handlers still pending.
    public void OnDestroy()
    {
        if (glbExporter != null && finishedHandler != null)
        {
            glbExporter.OnFinished -= finishedHandler;
            finishedHandler = null;
        }
        if (fbxExporter != null && fbxFinishedHandler != null)
        {
            fbxExporter.OnFinished -= fbxFinishedHandler;
            fbxFinishedHandler = null;
        }
    }

    // Visible-submesh parts in model-local Unity space, no textures baked, so
    // STL and FBX do not have to bake textures they will not use.
    public List<GlbExportPart> GatherBareParts(out int hiddenCount)
    {
        // Only submeshes hidden by the layer manager are counted; ones skipped for a missing paint
        // manager or mesh are not.
        hiddenCount = 0;
        List<GlbExportPart> parts = new List<GlbExportPart>();
        // With no paint engine the result is an empty list with zero hidden.
        if (paintEngine == null) return parts;

        GameObject model = null;
        if (appManager != null && appManager.modelImporter != null)
            model = appManager.modelImporter.currentModel;

        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i))
            {
                hiddenCount++;
                continue;
            }
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm == null || pm.ObjectForPainting == null)
                continue;
            Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;

            // With a model, world-to-model times object-to-world gives object-to-model, so the
            // model's own placement in the scene drops out of the export. Without a model, world
            // space is used.
            Matrix4x4 toRoot = model != null
                ? model.transform.worldToLocalMatrix * pm.ObjectForPainting.transform.localToWorldMatrix
                : pm.ObjectForPainting.transform.localToWorldMatrix;
            // The display name is sanitised with "Submesh" plus the index as its fallback, and
            // pm.SubMesh selects which index buffer of the mesh to use.
            parts.Add(GlbExportPart.FromSubmesh(
                MeshGroupExporter.SanitizeFileName(paintEngine.GetSubmeshDisplayName(i),
                                                   "Submesh" + i), mesh, pm.SubMesh, toRoot, null));
        }
        return parts;
    }

    public string SizeText()
    {
        Vector3 s = ScaledBoundsMm();
        // When no axis has a positive extent, the readout is just "0 mm".
        if (!(s.x > 0f) && !(s.y > 0f) && !(s.z > 0f)) return "0 mm";
        // Values are shown with one decimal place, for example "50.0 x 25.0 x 12.5 mm".
        return s.x.ToString("0.0") + " x " + s.y.ToString("0.0") + " x " + s.z.ToString("0.0") + " mm";
    }

    public string DefaultName()
    {
        string n = "model";
        if (appManager != null && appManager.modelImporter != null &&
            appManager.modelImporter.currentModel != null)
            n = appManager.modelImporter.currentModel.name;
        // A model named "Tree" yields "Tree_scaled" when sanitising leaves the name as it is; with
        // no model the result is "model_scaled".
        return MeshGroupExporter.SanitizeFileName(n, "model") + "_scaled";
    }

    void Report(string message)
    {
        // Every message is logged, and it is also shown on the status bar when one is wired.
        Debug.Log("[Alsavan] " + message);
        if (statusBar != null)
            statusBar.SetStatus(message);
    }
}
