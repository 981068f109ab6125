using UnityEngine;
using XDPaint;
using XDPaint.Tools;

/// <summary>
/// Previews what a Multiverse stroke is about to paint: while painting, each paintable mesh under the brush
/// is drawn again with the hover shader, fed the brush's source texture, correspondence map, camera and brush settings
/// through a MaterialPropertyBlock.
/// </summary>
public class MultiverseHoverOverlay : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MultiverseBrushController brush;
    public Camera viewCamera;
    public bool showPreview;
    public bool captureHidden;

    public Shader overlayShader;
    Material overlayMaterial;
    MaterialPropertyBlock props;

    void Awake()
    {
        props = new MaterialPropertyBlock();
    }

    void OnDisable()
    {
        // The material is rebuilt on demand, so disabling and enabling again costs one Shader
        // lookup.
        if (overlayMaterial != null) { Destroy(overlayMaterial); overlayMaterial = null; }
    }

    public void SetActive(bool on)
    {
        showPreview = on;
    }

    /// <summary>For the viewport capture: the brush cursor must never become part of its own evidence.</summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
    }

    // The preview shows what is about to be painted, at the cursor's current position.
    void LateUpdate()
    {
        // The capture flag is checked first, so a viewport capture never includes the preview,
        // even mid-stroke.
        if (!showPreview || captureHidden) return;
        if (paintEngine == null || brush == null) return;
        if (!paintEngine.isPainting) return;             // no mouse-down, no brush
        if (!brush.multiverseActive) return;              // only the Multiverse mode paints this way
        if (brush.CameraBusy()) return;                   // the renderer is doing something else this frame
        if (!brush.HasUsableSource()) return;             // a Multiverse stroke with no source writes nothing - showing the cursor would promise a paint that cannot happen
        if (viewCamera == null) viewCamera = brush.viewCamera;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 screenPos = PointerInput.Position();
        Vector3 surfacePoint;
        if (!brush.HoverSurfacePoint(screenPos, out surfacePoint)) return;

        if (!EnsureMaterial()) return;

        float radiusPx = brush.ScreenRadiusPx(surfacePoint);
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vr = viewCamera.pixelRect;

        for (int i = paintEngine.activePaintManagers.Count, cachedIndex = 0; cachedIndex < i; cachedIndex++)
        {
            PaintManager pm = paintEngine.activePaintManagers[cachedIndex];
            if (pm == null || !pm.Initialized || pm.ObjectForPainting == null) continue;
            // The hidden-submesh check is indexed by position in activePaintManagers, so this loop
            // index must stay in step with that list.
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(cachedIndex)) continue;   // hidden submeshes get no preview
            if (!brush.CanPaintHere(pm)) continue;             // the paintable stencil (paintable_submeshes)
            Texture src = brush.SourceTextureFor(pm);
            if (src == null) continue;

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            // The clamp keeps the submesh index inside the posed mesh's range; a mesh with no
            // submeshes gives 0.
            int sm = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Matrix4x4 model = pm.ObjectForPainting.transform.localToWorldMatrix;

            // One property block is reused for every manager, so it is cleared first to stop one
            // mesh's textures leaking into the next draw.
            props.Clear();
            props.SetTexture("_SrcTex", src);
            Texture corr = brush.CorrespondenceMapFor(pm);
            // With no correspondence map a white texture is bound, so the shader always has
            // something to sample.
            props.SetTexture("_CorrMap", corr != null ? corr : Texture2D.whiteTexture);
            props.SetFloat("_CorrMode", brush.CorrModeValue());
            props.SetFloat("_ViewFlipY", brush.viewCapture != null ? brush.viewCapture.FlipValue() : 0f);
            props.SetMatrix("_CamVP", vp);
            props.SetVector("_ViewportRect", new Vector4(vr.x, vr.y, vr.width, vr.height));
            props.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
            props.SetFloat("_BrushRadius", radiusPx);
            props.SetFloat("_BrushHardness", brush.BrushHardness());
            props.SetFloat("_Opacity", brush.PaintOpacity());
            props.SetVector("_CamForward", viewCamera.transform.forward);

            // DrawMesh queues the mesh only for this frame and only for viewCamera, so the preview
            // has to be resubmitted each LateUpdate and never stays in the scene.
            Graphics.DrawMesh(mesh, model, overlayMaterial, pm.ObjectForPainting.layer, viewCamera, sm, props, false, false, false);
        }
    }

    bool EnsureMaterial()
    {
        if (overlayMaterial != null) return true;
        Shader sh = overlayShader != null ? overlayShader : Shader.Find("Hidden/SMP/MultiverseHover");
        if (sh == null)
        {
            // Name the artifact that is missing instead of silently drawing nothing.
            Debug.LogError("[MultiverseHoverOverlay] Shader 'Hidden/SMP/MultiverseHover' not found. Ensure Assets/Resources/Shaders/MultiverseHover.shader exists (and is in the build).");
            return false;
        }
        overlayMaterial = new Material(sh);
        // The material is kept out of the scene and out of saves; OnDisable destroys it and
        // EnsureMaterial makes a new one later.
        overlayMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
}
