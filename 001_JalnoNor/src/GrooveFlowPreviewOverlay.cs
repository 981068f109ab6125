using System;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// WYSIWYG preview for Groove Flow: while armed, the exact run a click would paint is drawn over the
/// model as it hovers, by the same path the stroke itself uses (GrooveFlowController.BuildRun).
///
/// The run here is the literal tape region, so what you see is what gets painted - including the hard
/// refusal, where nothing paints.
///
/// It deliberately does NOT use a render texture or an extra camera: the mask is drawn straight onto
/// the mesh with Graphics.DrawMesh, so there is no RT and no second view.
///
/// The preview shows the run a click WOULD paint this frame. It is recomputed only when the hovered
/// texel changes, so a still cursor costs nothing after the first frame.
public class GrooveFlowPreviewOverlay : MonoBehaviour {
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public GrooveFlowController grooveFlow;

    /// Assign Assets/Resources/Shaders/MaskOverlay.shader. Without an assigned ref, Shader.Find is used.
    public Shader overlayShader;

    /// Peak tape opacity in the preview. 0.65 reads as "what it will paint" without burying the
    /// geometry under it.
    [Range(0f, 1f)]
    public float strength = 0.65f;

    public bool armed;
    /// The drag fill suppresses this for the stroke, so the run it is locked to is the one shown
    /// rather than one re-derived from a pointer passing through the mesh mid-drag.
    public bool captureHidden;

    Material overlayMaterial;
    MaterialPropertyBlock props;
    Texture2D previewTex;
    PaintManager previewPm;
    /// <summary>
    /// -1 means no hovered texel is cached. Clear resets to this value.
    /// </summary>
    int previewTexel = -1;
    int previewResolution;
    bool previewResolved;

    void Awake() {
        props = new MaterialPropertyBlock();
    }

    void OnDisable() {
        Clear();
        if (overlayMaterial != null) {
            // The material is created at runtime by this component, so it is destroyed here.
            // EnsureMaterial builds a new one after re-enable.
            Destroy(overlayMaterial);
            overlayMaterial = null;
        }
    }

    void OnDestroy() { Clear(); }

    public void SetArmed(bool on) {
        armed = on;
        if (!on) Clear();
    }

    /// Drop the preview even when the hovered texel has not moved - strength changed, the tolerance
    /// chip moved (groove edges do not shift, but the knobs that gate them do), or a stroke consumed
    /// the run. Keeping this as an explicit call is what stops the "is this preview stale" question
    /// from depending on whether the cursor happened to have moved.
    public void Invalidate() { Clear(); }

    public void SetCaptureHidden(bool hidden) {
        captureHidden = hidden;
    }

    void Clear() {
        // The preview texture is owned here and is destroyed, not just dropped, each time the
        // preview is cleared.
        if (previewTex != null) { Destroy(previewTex); previewTex = null; }
        previewPm = null;
        previewTexel = -1;
        previewResolution = 0;
        previewResolved = false;
    }

    void LateUpdate() {
        if (!armed || captureHidden) return;
        if (grooveFlow == null || !grooveFlow.grooveFlowActive) return;
        if (paintEngine == null || !paintEngine.isPainting) return;

        // A dialog or panel in front of the mesh owns the pointer: otherwise clicking a listbox item
        // aims a run at the mesh BEHIND it and the preview says you are about to paint there.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Clear(); return; }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        UpdatePreviewIfMoved();
        if (previewTex == null || previewPm == null) return;
        if (!EnsureMaterial()) return;

        // The position in activePaintManagers is the index the layer manager uses for positional
        // submeshes.
        int paintIndex = -1;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++) {
            if (paintEngine.activePaintManagers[i] == previewPm) { paintIndex = i; break; }
        }
        // If the manager is no longer active, nothing is drawn this frame, but the cache is kept.
        if (paintIndex < 0) return;

        // A hidden submesh or blocked surface is never a paint target, and a preview of a shape you
        // cannot paint is worse than no preview - it promises a result the stroke will not produce.
        if (layerManager != null && layerManager.IsPositionalSubmeshHidden(paintIndex)) return;
        if (paintEngine.IsSubmeshPaintBlocked(previewPm)) return;
        if (previewPm.ObjectForPainting == null) return;

        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(previewPm);
        if (mesh == null) return;

        // Clamp to a valid submesh. For example, SubMesh 3 on a mesh with 2 submeshes draws
        // submesh 1. A mesh with none uses 0.
        int subMeshIndex = Mathf.Clamp(previewPm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        Matrix4x4 matrix = previewPm.ObjectForPainting.transform.localToWorldMatrix;

        // The property block is shared across frames, so it is cleared before it is refilled.
        props.Clear();
        props.SetTexture("_Mask", previewTex);
        props.SetColor("_TapeColor", paintEngine.brushColor);
        props.SetFloat("_Strength", Mathf.Clamp01(strength));

        // DrawMesh queues the draw for this frame and this camera only, so it is issued again on
        // every LateUpdate. No shadows cast or received, and no light probes.
        Graphics.DrawMesh(mesh, matrix, overlayMaterial,
            previewPm.ObjectForPainting.layer, viewCamera, subMeshIndex, props, false, false, false);
    }

    void UpdatePreviewIfMoved() {
        Vector2 screenPos;
        if (!PointerScreenPosition(out screenPos)) { Clear(); return; }

        PaintManager pm;
        int texel;
        if (!HoveredTexel(screenPos, out pm, out texel)) { Clear(); return; }

        // Same texel on the same manager: the run is identical, so keep it. This is the cheap path
        // that makes hovering free - the run is rebuilt only when the cursor crosses a texel.
        if (previewResolved && pm == previewPm && texel == previewTexel) return;

        Clear();
        previewPm = pm;
        previewTexel = texel;
        // Marked resolved before BuildRun, so a refused run is cached too and is not rebuilt every
        // frame while the cursor stays put.
        previewResolved = true;

        GrooveFlowController.RunResult result = grooveFlow.BuildRun(screenPos);
        grooveFlow.Report(result);

        // A REFUSED run is not drawn. Showing the flood a too-loose tolerance escaped into is exactly
        // the "arbitrary shape" the refusal exists to prevent. The readout already says it refused and
        // why; the absence of a preview is the same signal.
        if (result == null || result.alpha == null || result.pm == null || result.resolution <= 0) return;

        // The manager the run actually resolved to is the one drawn, and it may differ from the
        // hovered one.
        previewPm = result.pm;
        previewResolution = result.resolution;
        previewTex = BuildTexture(result.alpha, result.resolution);
    }

    static Texture2D BuildTexture(float[] alpha, int res) {
        // Linear (last argument true), so alpha is stored as given without sRGB conversion.
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
        tex.wrapMode = TextureWrapMode.Clamp;
        // Bilinear, not point: the run already carries a fade band, and a hard stair over a diagonal
        // groove would undo exactly what that band is for.
        tex.filterMode = FilterMode.Bilinear;
        Color32[] px = new Color32[res * res];
        for (int i = 0; i < px.Length; i++) {
            // Alpha is clamped to 0..1 and scaled to bytes. For example, 0.5 becomes 128. Expects
            // alpha to hold res*res values.
            byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha[i]) * 255f);
            px[i] = new Color32(255, 255, 255, a);
        }
        tex.SetPixels32(px);
        tex.Apply(false, false);   // uploaded once, here

        return tex;
    }

    // ---- pointer / raycast --------------------------------------------------
    // The pointer comes from PointerInput, which reports no pointer at all when there is no mouse and
    // no touch this frame.

    bool PointerScreenPosition(out Vector2 pos) {
        pos = Vector2.zero;
        if (!PointerInput.HasDevice()) return false;   // no mouse and no touch in this frame
        pos = PointerInput.Position(); return true;
    }

    /// The texel an imagined click would seed, on the paint manager it would hit. Nothing is painted.
    bool HoveredTexel(Vector2 screenPos, out PaintManager pm, out int texel) {
        pm = null; texel = -1;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)) return false;

        Vector2 uv;
        if (!grooveFlow.TryGetTextureCoord(hit, out uv)) return false;

        pm = grooveFlow.ResolvePaintManager(hit);
        if (pm == null) return false;

        // Before any run has given a resolution, 512 is used. The texel only identifies "moved or
        // not", so it need not match the run's grid.
        int res = previewResolution > 0 ? previewResolution : 512;
        texel = GrooveFlowController.TexelIndex(uv, res);
        return texel >= 0;
    }

    bool EnsureMaterial() {
        if (overlayMaterial != null) return true;
        var shader = overlayShader != null ? overlayShader : Shader.Find("Hidden/SMP/MaskOverlay");
        if (shader == null) {
            Debug.LogError("[GrooveFlowPreviewOverlay] Shader 'Hidden/SMP/MaskOverlay' not found. Ensure Assets/Resources/Shaders/MaskOverlay.shader exists (and is in the build).");
            return false;
        }
        overlayMaterial = new Material(shader);
        // Kept out of scene saves and the hierarchy. OnDisable destroys it.
        overlayMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
}
