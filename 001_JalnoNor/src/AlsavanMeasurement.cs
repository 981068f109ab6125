using System;
using UnityEngine;

// Data and state holder for the Alsavan measuring mode. It does no rendering.
// The panel binds its controls to this state and uses the helpers below.
public class AlsavanMeasurement : MonoBehaviour {
    public AppManager appManager;
    public ModelImporter modelImporter;
    public JalnoNor.PBR.PhotoMeshBuilder photoMeshBuilder;

    // Reference/target image working space (photo pixels, image top-left
    // origin). "refA/refB" = the known-size object, "obj A/B" = the target.
    public Texture2D image;
    // Human-readable source name for the active calibration image.
    public string imageName = "";
    // True only when `image` is the base-colour photo that PhotoMesh projected.
    public bool imageIsPhotoMeshSource;

    public bool hasRefA, hasRefB;
    public Vector2 refA, refB;

    public bool hasObjA, hasObjB;
    public Vector2 objA, objB;

    // 0-based index into AlsavanKnownObjects.All, or -1 for a custom length
    // (knownLengthMm entered manually by the user).
    public int knownObjectIndex = 1; // US Nickel
    public float knownLengthMm = 21.21f;

    // Model-space measuring points, with their world-space equivalents.
    public bool hasModelA, hasModelB;
    public Vector3 modelA, modelB;
    public Vector3 modelWorldA, modelWorldB;

    public float minPixelSpan = 3f;

    GameObject lastSeenRoot;

    public event Action OnChanged;

    void Update() {
        GameObject current = CurrentRoot();
        if (current != lastSeenRoot) {
            lastSeenRoot = current;
            // A different model - model-space picks from the previous one
            // are meaningless.
            if (hasModelA || hasModelB) ClearModelPoints();
        }
        // The image texture was destroyed elsewhere - drop it and its points.
        if ((object)image != null && image == null) SetImage(null, "", false);
    }

    public GameObject CurrentRoot() {
        return modelImporter != null ? modelImporter.currentModel : null;
    }

    // Unity's overloaded == also detects a destroyed image.
    public bool ImageAlive() {
        return image != null;
    }

    // A new image clears the reference/target points placed on the old one.
    public void SetImage(Texture2D tex, string name, bool isPhotoMeshSource) {
        image = tex;
        imageName = name ?? "";
        imageIsPhotoMeshSource = isPhotoMeshSource;
        // Photo points only - the model pair is kept.
        hasRefA = hasRefB = hasObjA = hasObjB = false;
        Changed();
    }

    // ------------------------------------------------------------------ picks

    public void SetRefPoint(int index, Vector2 pixel) { // index: 0 = A, 1 = B
        // Picking A starts a new pair, so any previous B is invalidated. B must be picked after A.
        if (index == 0) { refA = pixel; hasRefA = true; hasRefB = false; }
        else { refB = pixel; hasRefB = true; }
        Changed();
    }

    public void SetObjPoint(int index, Vector2 pixel) {
        if (index == 0) { objA = pixel; hasObjA = true; hasObjB = false; }
        else { objB = pixel; hasObjB = true; }
        Changed();
    }

    // Preset pick (index >= 0) or -1 for a custom length. Only the length is
    // changed, never the pixel picks.
    public void SetKnownObject(int catalogIndex) {
        knownObjectIndex = catalogIndex;
        float presetMm = AlsavanKnownObjects.LengthMm(catalogIndex);
        // A custom index (-1) or an out-of-range index yields 0, so the last entered length is
        // kept.
        if (presetMm > 0f) knownLengthMm = presetMm;
        Changed();
    }

    public void SetCustomLengthMm(float mm) {
        // Non-positive lengths are ignored, and the previous length and preset stay in effect.
        if (mm <= 0f) return;
        knownLengthMm = mm;
        // No catalog preset is active anymore - mark the pick as Custom.
        knownObjectIndex = -1;
        Changed();
    }

    // Model picks in export space, with their world equivalents alongside.
    // (0 = A, 1 = B.)
    public void SetModelPoint(int index, Vector3 exportSpace, Vector3 world) {
        if (index == 0) {
            // As with the photo pairs, a new A invalidates B.
            modelA = exportSpace; modelWorldA = world; hasModelA = true; hasModelB = false;
        } else {
            modelB = exportSpace; modelWorldB = world; hasModelB = true;
        }
        Changed();
    }

    public void ClearModelPoints() {
        hasModelA = hasModelB = false;
        Changed();
    }

    public void Changed() { if (OnChanged != null) OnChanged(); }

    // ---------------------------------------------------------- derived data
    // True when the image is the PhotoMesh source and the current model is
    // the mesh PhotoMesh last built.
    public bool PhotoMeshShortcutActive() {
        if (!imageIsPhotoMeshSource) return false;
        if (photoMeshBuilder == null || !photoMeshBuilder.HasMesh()) return false;
        GameObject model = CurrentRoot();
        return model != null && photoMeshBuilder.GetLastRoot() == model;
    }

    // Photo pixel -> photo-mesh point. The mapping is aspect-fit: the longer
    // image side spans [-0.5,0.5], the shorter side is scaled down to keep
    // the proportions.
    public Vector3 PhotoPixelToMeshPoint(Vector2 pixel) {
        if (image == null) return Vector3.zero;
        float w = image.width;
        float h = image.height;
        if (w <= 0f || h <= 0f) return Vector3.zero;

        // 0..1 in image space, flipping y (image y=0 is top).
        float u = pixel.x / w;            // 0 left -> 1 right
        float v = 1f - pixel.y / h;       // 0 bottom -> 1 top

        // The longer side maps to 1. For example, a 2000x1000 image gives scaleU 1 and scaleV 0.5,
        // so pixel (0,0) maps to (0.5, 0.25, 0).
        float scaleU = (w >= h) ? 1f : (w / h);
        float scaleV = (w >= h) ? (h / w) : 1f;

        // Horizontal axis is mirrored.
        return new Vector3((0.5f - u) * scaleU, (v - 0.5f) * scaleV, 0f);
    }

    // mm per native PHOTO pixel (constant once the known-object pair is set).
    public float MmPerPixel() {
        if (!hasRefA || !hasRefB || knownLengthMm <= 0f) return 0f;
        float px = Vector2.Distance(refA, refB);
        // Points closer than minPixelSpan would give a huge, unstable ratio, so they are treated
        // as unset.
        if (px < minPixelSpan) return 0f;
        // For example, 21.21 mm across 100 px gives 0.2121 mm per pixel.
        return knownLengthMm / px;
    }

    // Target's true span in millimetres.
    public float TargetRealMm() {
        float mmPerPhotoPx = MmPerPixel();
        if (mmPerPhotoPx <= 0f || !hasObjA || !hasObjB) return 0f;
        float targetPx = Vector2.Distance(objA, objB);
        if (targetPx < minPixelSpan) return 0f;
        // For example, 400 px * 0.2121 gives about 84.8 mm.
        return targetPx * mmPerPhotoPx;
    }

    // Model-space endpoints, if available. In photo-mesh mode they come from
    // the target's photo points; otherwise from the manual model picks.
    public bool TryGetModelPoints(out Vector3 a, out Vector3 b) {
        // With the shortcut active, the manual model picks are ignored even if set. Missing target
        // points give false and do not fall back to them.
        if (PhotoMeshShortcutActive()) {
            if (hasObjA && hasObjB) {
                a = PhotoPixelToMeshPoint(objA);
                b = PhotoPixelToMeshPoint(objB);
                return true;
            }
        } else if (hasModelA && hasModelB) {
            a = modelA;
            b = modelB;
            return true;
        }
        a = Vector3.zero; b = Vector3.zero;
        return false;
    }

    // Live model span between the picked points.
    public float ModelSpan() {
        Vector3 a, b;
        return TryGetModelPoints(out a, out b) ? Vector3.Distance(a, b) : 0f;
    }

    // mm per MODEL unit.
    public float MmPerUnit() {
        float real = TargetRealMm();
        float span = ModelSpan();
        // A span at or below 1e-6 counts as coincident points, which avoids dividing by almost
        // nothing.
        if (real <= 0f || span <= 1e-6f) return 0f;
        // For example, 84.8 mm over a 0.424-unit span gives 200 mm per unit.
        float mmPerUnit = real / span;
        // A degenerate value must never read as a valid scale factor.
        if (float.IsNaN(mmPerUnit) || float.IsInfinity(mmPerUnit) || mmPerUnit <= 0f) return 0f;
        return mmPerUnit;
    }

    public bool ExportReady() {
        return appManager != null && appManager.currentState == AppManager.AppState.Painting && MmPerUnit() > 0f;
    }

    /// <summary>
    /// Checks follow the workflow order and return the first unmet step. An empty string means
    /// everything is ready.
    /// </summary>
    public string StepStatus() {
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return "Load a model first.";
        if (image == null) return "Open Measure Photo and choose an image.";
        if (!hasRefA || !hasRefB) return "Mark the known object in the photo (two points).";
        if (Vector2.Distance(refA, refB) < minPixelSpan) return "The known-object points are on top of each other - mark them again.";
        if (knownLengthMm <= 0f) return "Enter the known object's real length in mm.";
        if (!hasObjA || !hasObjB) return "Mark the target object in the photo (two points).";
        if (Vector2.Distance(objA, objB) < minPixelSpan) return "The target points are on top of each other - mark them again.";
        if (!PhotoMeshShortcutActive()) {
            if (!hasModelA || !hasModelB) return "Pick the same two points on the model.";
        }
        // Earlier checks already cover the photo side, so a zero here comes from the model span.
        if (MmPerUnit() <= 0f) return "The model points are on top of each other - pick them again.";
        return "";
    }
}
