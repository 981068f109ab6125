/*
 * Runs a mesh combine in steps: a confirm modal, a progress overlay polled each frame while the
 * baker works, then a save dialog, an OBJ with a blank companion MTL written from the combined
 * mesh, and a reload of that file into the app. Initialize must run first so that the UI root is
 * found and HandleFinished is subscribed to the baker's OnFinished; BeginFlow then starts each
 * run. The baker's lastCombinedMesh is shared state that this controller destroys after writing,
 * on failure or on cancel. With no UI root the confirm step is skipped and no progress overlay
 * appears.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

public class UVCombineController : MonoBehaviour
{
    public AppManager appManager;
    public UVCombineBaker baker;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    /// <summary>
    /// Parent for both overlays; when null, no modal UI is built at all.
    /// </summary>
    VisualElement appRoot;
    VisualElement confirmOverlay;
    VisualElement progressOverlay;
    Label progressLabel;
    VisualElement progressBarFill;
    /// <summary>
    /// Stops a repeated Initialize from subscribing twice, and lets OnDestroy unsubscribe only when
    /// a subscription was made.
    /// </summary>
    bool subscribed;

    // ----------------------------------------------------------------- wiring

    public void Initialize(UIDocument doc, AppManager app, UVCombineBaker combineBaker, ModelImporter importer)
    {
        appManager    = app;
        baker         = combineBaker;
        modelImporter = importer;
        if (doc != null && doc.rootVisualElement != null)
        {
            var root = doc.rootVisualElement;
            // Falls back to the document root when no element named "app" exists.
            appRoot = root.Q("app") ?? root;
        }
        if (baker != null && !subscribed)
        {
            baker.OnFinished += HandleFinished;
            subscribed = true;
        }
    }

    void OnDestroy()
    {
        if (baker != null && subscribed) baker.OnFinished -= HandleFinished;
    }

    // ------------------------------------------------------------------ flow

    /// Called by "MODEL > UV > Combine Meshes". Shows a confirm modal before
    /// the combine starts.
    public void BeginFlow()
    {
        if (baker == null) { Report("Combine is not available."); return; }
        // A second request while a combine is running is ignored silently rather than reported.
        if (baker.isRunning) { return; } // bake already in flight

        // Checks the importer held by appManager, not the modelImporter field set in Initialize.
        if (appManager == null || appManager.modelImporter == null || appManager.modelImporter.currentModel == null)
        {
            Report("Load a model before combining.");
            return;
        }

        ShowConfirmModal();
    }

    void ShowConfirmModal()
    {
        // Removes any earlier confirm overlay so repeated calls don't stack modals.
        HideConfirmModal();
        // With no UI root the combine starts at once, without confirmation.
        if (appRoot == null) { StartCombine(); return; }

        confirmOverlay = MakeOverlay();
        // Key events reach this callback only while the overlay has focus, which is why
        // MakeOverlay marks it focusable and the overlay is focused once it is added.
        confirmOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape) { HideConfirmModal(); evt.StopPropagation(); }
        });

        var box = MakeBox();
        confirmOverlay.Add(box);

        var title = new Label("Combine + Unwrap");
        title.AddToClassList("modal-title");
        box.Add(title);

        var msg = new Label(
            "Merges every mesh of the current model into ONE mesh, generates a single fresh UV unwrap with xAtlas, " +
            "saves a new .obj, and loads it back so you can paint it. The original file is not touched. " +
            "Atlas size " + baker.resolution + "px (set on the UVCombineBaker component).");
        msg.AddToClassList("modal-message");
        msg.style.whiteSpace = WhiteSpace.Normal;
        box.Add(msg);

        var buttonRow = MakeButtonRow();
        box.Add(buttonRow);

        var cancelBtn = MakeBtn("Cancel");
        cancelBtn.style.minWidth = 74;
        cancelBtn.clicked += HideConfirmModal;
        buttonRow.Add(cancelBtn);

        var go = MakeBtn("Continue...");
        go.AddToClassList("save-opt-confirm");
        go.AddToClassList("modal-btn-default");
        go.style.minWidth = 74;
        go.style.marginLeft = 8;
        // The confirm overlay is removed before the progress overlay is built, so the two never
        // show together.
        go.clicked += () => { HideConfirmModal(); StartCombine(); };
        buttonRow.Add(go);

        appRoot.Add(confirmOverlay);
        confirmOverlay.Focus();
    }

    void HideConfirmModal()
    {
        if (confirmOverlay != null) { confirmOverlay.RemoveFromHierarchy(); confirmOverlay = null; }
    }

    void StartCombine()
    {
        // The overlay is shown before BeginCombine, so even if the baker finishes inside that
        // call, HandleFinished still finds an overlay to remove and none is left behind.
        ShowProgressOverlay();
        Report("Combining meshes and unwrapping...");
        baker.BeginCombine();
    }

    void HandleFinished(bool ok, string summary)
    {
        HideProgressOverlay();
        // On failure the baker's summary is shown as is, and any partial mesh is released.
        if (!ok) { Report(summary); DestroyResult(); return; }

        var combined = baker.lastCombinedMesh;
        if (combined == null) { Report("Combine produced no mesh."); return; }

        // Pick where to save; default name derived from the current model.
        string defaultName = DefaultName();
        // A null result or an empty name is treated as the user cancelling.
        var saveItem = NativeDialogs.SaveFilePanel("Combine + Unwrap - Save OBJ", "", defaultName, "obj");
        if (saveItem == null || string.IsNullOrEmpty(saveItem.Name))
        {
            Report("Combine cancelled (no file chosen).");
            DestroyResult();
            return;
        }
        string saveFile = saveItem.Name;
        // Example: "chair" becomes "chair.obj", "chair.OBJ" is kept, "chair.txt" becomes
        // "chair.txt.obj".
        if (!Path.GetExtension(saveFile).ToLowerInvariant().Equals(".obj"))
            saveFile += ".obj";

        // ---- Companion .mtl + usemtl ----------------------------------
        // Write a blank .mtl beside the .obj, named after the saved file.
        string cBase = System.IO.Path.GetFileNameWithoutExtension(saveFile);
        // A generic base name is replaced with "Combined" before it is used to name the material.
        if (PaintEngine.IsGenericSubmeshName(cBase)) cBase = "Combined";
        string mtlPath, matName;
        // A failed MTL write is not fatal; the OBJ is then written with null material path and
        // name.
        bool mtlOk = ObjMaterialWriter.WriteBlankMaterial(saveFile, cBase, baker.resolution, out mtlPath, out matName);
        if (!mtlOk) Debug.LogWarning(
            "[UVCombineController] Could not write the companion .mtl - the reloaded model may adopt a stray material from the save folder.");

        // Writes submesh 0 with an identity matrix, so the vertices are stored exactly as the
        // baker left them, and the baker's per-polygon sizes go with them.
        bool ok2 = ProjectMeshIO.WriteSubmeshObj(combined, 0, Matrix4x4.identity, saveFile,
                                                 mtlOk ? mtlPath : null, mtlOk ? matName : null,
                                                 polygonSizes: baker.combinedPolygonSizes);
        // The counts are static values set by the most recent write, so they are read straight
        // after the call.
        if (ok2 && (ProjectMeshIO.LastPolygonCount > 0 || ProjectMeshIO.LastSplitFaceCount > 0))
            Debug.Log("[UVCombineController] Kept " + ProjectMeshIO.LastPolygonCount +
                      " quads/n-gons in the combined OBJ" +
                      (ProjectMeshIO.LastSplitFaceCount > 0
                          ? "; " + ProjectMeshIO.LastSplitFaceCount + " were cut by a UV seam and written as triangles."
                          : "."));
        // The mesh is released whether or not the write succeeded, before the failure check
        // returns.
        DestroyResult();

        if (!ok2) { Report("Combine failed: could not write the OBJ."); return; }

        // Load the combined OBJ back with FlipX axis conversion, then put the
        // importer's previous setting back.
        var importer = appManager.modelImporter;
        // This default only matters when importer is null, and in that case the finally block
        // restores nothing.
        var savedAxis = FastObjImporter.AxisConversion.FlipX;
        if (importer != null)
        {
            savedAxis = importer.fastObjAxisConversion;
            importer.fastObjAxisConversion = FastObjImporter.AxisConversion.FlipX;
        }
        // The finally block puts the user's axis setting back even if loading throws.
        try { appManager.LoadModelFromPath(saveFile); }
        finally { if (importer != null) importer.fastObjAxisConversion = savedAxis; }

        Report("Combine complete - " + summary + " Saved + loaded " + Path.GetFileName(saveFile) + ".");
    }

    void DestroyResult()
    {
        if (baker != null && baker.lastCombinedMesh != null)
        {
            // Destroy takes effect later in the frame; clearing the field keeps later checks from
            // seeing the doomed mesh.
            UnityEngine.Object.Destroy(baker.lastCombinedMesh);
            baker.lastCombinedMesh = null;
        }
    }

    // --------------------------------------------------------------- progress

    void Update()
    {
        // Polls only while the overlay exists and the baker is running; once the baker stops, the
        // last shown values stay until the overlay is hidden.
        if (progressOverlay == null || baker == null || !baker.isRunning) return;
        if (progressLabel != null) progressLabel.text = baker.progressLabel;
        if (progressBarFill != null)
            progressBarFill.style.width = Length.Percent(Mathf.Clamp01(baker.progress01) * 100f);
    }

    void ShowProgressOverlay()
    {
        HideProgressOverlay();
        if (appRoot == null) return;

        progressOverlay = MakeOverlay();
        // The overlay takes pointer hits over its whole area, so clicks don't reach the UI beneath
        // during the bake.
        progressOverlay.pickingMode = PickingMode.Position;

        var box = MakeBox();
        progressOverlay.Add(box);

        var title = new Label("Combining + Unwrapping");
        title.AddToClassList("modal-title");
        box.Add(title);

        progressLabel = new Label("Preparing...");
        progressLabel.AddToClassList("modal-message");
        box.Add(progressLabel);

        var track = new VisualElement();
        track.style.height = 8f;
        track.style.marginTop = 10f;
        track.style.backgroundColor = new Color(0.18f, 0.18f, 0.20f, 1f);
        box.Add(track);

        progressBarFill = new VisualElement();
        progressBarFill.style.height = 8f;
        progressBarFill.style.width = Length.Percent(0f);
        progressBarFill.style.backgroundColor = new Color(0.28f, 0.55f, 0.42f, 1f);
        track.Add(progressBarFill);

        var buttonRow = MakeButtonRow();
        box.Add(buttonRow);
        var cancelBtn = MakeBtn("Cancel");
        // Cancel only asks the baker to stop; the overlay is removed only by HandleFinished, not
        // here.
        cancelBtn.clicked += () => { if (baker != null) baker.Cancel(); };
        buttonRow.Add(cancelBtn);

        appRoot.Add(progressOverlay);
    }

    void HideProgressOverlay()
    {
        if (progressOverlay != null) { progressOverlay.RemoveFromHierarchy(); progressOverlay = null; }
        // Clearing these references stops Update from writing to detached elements.
        progressLabel = null;
        progressBarFill = null;
    }

    // ----------------------------------------------------------- UI helpers

    VisualElement MakeOverlay()
    {
        var ov = new VisualElement();
        ov.AddToClassList("modal-overlay");
        ov.focusable = true;
        ov.style.position = Position.Absolute;
        // Absolute positioning with every edge at 0 stretches the overlay over the whole parent.
        ov.style.left = 0; ov.style.right = 0; ov.style.top = 0; ov.style.bottom = 0;
        ov.style.alignItems = Align.Center;
        ov.style.justifyContent = Justify.FlexStart;
        // The box sits near the top, 6% down, instead of being centred vertically.
        ov.style.paddingTop = new Length(6, LengthUnit.Percent);
        return ov;
    }

    VisualElement MakeBox()
    {
        var box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 340;
        box.style.paddingLeft = 18; box.style.paddingRight = 18;
        box.style.paddingTop = 16; box.style.paddingBottom = 16;
        return box;
    }

    VisualElement MakeButtonRow()
    {
        var row = new VisualElement();
        row.AddToClassList("modal-buttons");
        row.style.flexDirection = FlexDirection.Row;
        row.style.justifyContent = Justify.FlexEnd;
        row.style.marginTop = 14;
        return row;
    }

    Button MakeBtn(string text)
    {
        var b = new Button();
        b.text = text;
        b.AddToClassList("modal-btn");
        return b;
    }

    // --------------------------------------------------------------- misc

    string DefaultName()
    {
        // Example: "models/chair.fbx" gives "chair_combined"; with no file path set, the result is
        // "combined_uv".
        if (modelImporter != null && !string.IsNullOrEmpty(modelImporter.currentFilePath))
            return Path.GetFileNameWithoutExtension(modelImporter.currentFilePath) + "_combined";
        return "combined_uv";
    }

    void Report(string msg)
    {
        // The message is always logged; the status bar is updated only if it was assigned, since
        // Initialize doesn't set it.
        Debug.Log("[UVCombineController] " + msg);
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
