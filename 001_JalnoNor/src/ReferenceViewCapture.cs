using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Keeps a reference image that matches the view camera's framing and resolution,
/// so a warped reference can sit under the paintable surface and be cleaned up with the
/// regular painting tools.
///
/// A persistent, disabled camera copies the view camera's pose and projection. It does not
/// render every frame: it renders only when asked through <c>EnsureUpToDate</c>, and at most
/// once per frame.
/// </summary>
public class ReferenceViewCapture : MonoBehaviour
{
    /// <summary>The camera whose framing the captured image must match.</summary>
    public Camera viewCamera;

    /// <summary>Holds the reference image being matched.</summary>
    public ReferenceMeshLoader loader;

    /// <summary>The view-aligned capture, an ARGB32 sRGB render texture.</summary>
    public RenderTexture capture;

    /// <summary>The camera that renders the reference into <see cref="capture"/>.</summary>
    public Camera captureCamera;

    /// <summary>Capture resolution, which tracks the view camera's pixel size.</summary>
    public int captureWidth;

    /// <summary>Capture resolution, which tracks the view camera's pixel size.</summary>
    public int captureHeight;

    /// <summary>
    /// Whether the captured image is flipped vertically relative to scene space.
    /// </summary>
    public bool flipY;

    /// <summary>
    /// <see cref="flipY"/> as a float for shaders (1 = flipped, 0 = not flipped).
    /// </summary>
    public float FlipValue()
    {
        return flipY ? 1f : 0f;
    }

    /// <summary>True once a reference is loaded and its capture exists.</summary>
    public bool IsReady()
    {
        return capture != null && loader != null && loader.HasReference();
    }

    /// <summary>Frame number of the last scene render, or -1 if none has happened.</summary>
    public int lastRenderedFrame = -1;

    /// <summary>
    /// Makes sure the capture reflects the current reference and view, rendering at most
    /// once per frame.
    ///
    /// Returns null when there is nothing to capture yet.
    /// </summary>
    public RenderTexture EnsureUpToDate()
    {
        if (loader == null || !loader.HasReference() || viewCamera == null)
        {
            return null;
        }

        // One render per frame is enough, so subsequent calls in the
        // same frame just reuse what the first one produced.
        if (lastRenderedFrame == Time.frameCount && capture != null)
        {
            return capture;
        }

        // The target is created before the camera so that a newly made camera is pointed at the
        // current texture in EnsureCamera.
        if (!EnsureTarget())
        {
            return null;
        }

        if (!EnsureCamera())
        {
            return null;
        }

        // Pose and lens are copied on every render because the view camera can move or zoom
        // between frames.
        Transform capturePivot = captureCamera.transform;
        capturePivot.position = viewCamera.transform.position;
        capturePivot.rotation = viewCamera.transform.rotation;

        captureCamera.orthographic = viewCamera.orthographic;
        captureCamera.orthographicSize = viewCamera.orthographicSize;
        captureCamera.fieldOfView = viewCamera.fieldOfView;
        captureCamera.nearClipPlane = viewCamera.nearClipPlane;
        captureCamera.farClipPlane = viewCamera.farClipPlane;

        // Set the projection explicitly instead of recomputing it from lens settings, so
        // the capture uses exactly the matrix the view camera renders with this frame.
        captureCamera.projectionMatrix = viewCamera.projectionMatrix;

        // A hidden reference is switched on for the capture and restored afterwards.
        ReferenceMeshRenderer ghost = loader.ghost;
        bool renderersForcedOn = false;
        // The ghost is only restored if it was forced on here, so a reference that was already
        // visible is left as it was.
        if (ghost != null && !ghost.IsVisible())
        {
            ghost.SetRenderersEnabled(true);
            renderersForcedOn = true;
        }

        // Use the capture materials while rendering, so viewport overlays stay out of the image.
        if (ghost != null)
        {
            ghost.SetCaptureMaterials(true);
        }

        captureCamera.Render();

        // Normal materials always come back after the render, so the viewport shows its overlays
        // again.
        if (ghost != null)
        {
            ghost.SetCaptureMaterials(false);
        }

        if (renderersForcedOn)
        {
            // Visibility is restored through the ghost's own state rather than by switching
            // renderers off directly.
            ghost.ApplyVisibility();
        }

        // The frame stamp is only set after a real render, so an early return leaves the next call
        // free to try again.
        lastRenderedFrame = Time.frameCount;

        return capture;
    }

    /// <summary>
    /// Creates or resizes the capture target to match the viewport at this instant.
    /// </summary>
    bool EnsureTarget()
    {
        // Match the view camera's pixel size.
        Rect area = viewCamera.pixelRect;
        // Size is kept within 8..8192 pixels, e.g. a 0x0 minimised view gives an 8x8 target and a
        // 10000-wide view gives 8192, where the capture no longer matches the viewport pixel for
        // pixel.
        int width = Mathf.Clamp(Mathf.RoundToInt(area.width), 8, 8192);
        int height = Mathf.Clamp(Mathf.RoundToInt(area.height), 8, 8192);

        // A same-size target is reused. Any resize goes through ReleaseTarget, which also resets
        // lastRenderedFrame.
        if (capture != null && captureWidth == width && captureHeight == height)
        {
            return true;
        }

        ReleaseTarget();

        capture = new RenderTexture(width: width, height: height, depth: 24,
            format: RenderTextureFormat.ARGB32, readWrite: RenderTextureReadWrite.sRGB);
        capture.name = "ReferenceViewCapture";
        capture.filterMode = FilterMode.Bilinear;
        capture.wrapMode = TextureWrapMode.Clamp;
        capture.Create();

        captureWidth = width;
        captureHeight = height;

        // On the first call the camera does not exist yet; EnsureCamera assigns the target once it
        // does.
        if (captureCamera != null)
        {
            captureCamera.targetTexture = capture;
        }

        return true;
    }

    /// <summary>
    /// Creates the hidden, disabled camera that renders the reference for the capture.
    /// </summary>
    bool EnsureCamera()
    {
        // An existing camera is re-pointed each time because the target may have been recreated
        // since the last call.
        if (captureCamera != null)
        {
            captureCamera.targetTexture = capture;
            return true;
        }

        int layer = ReferenceMeshRenderer.ReferenceLayer();
        if (layer < 0)
        {
            // Without its own layer the camera would draw the whole scene, so no camera is made.
            return false;
        }

        GameObject go = new GameObject("ReferenceViewCaptureCamera");
        // Parented under this object so it lives alongside the component; OnDestroy removes it
        // explicitly.
        go.transform.SetParent(transform, false);
        captureCamera = go.AddComponent<Camera>();

        captureCamera.enabled = false;
        // Render only the reference layer.
        captureCamera.cullingMask = 1 << layer;
        captureCamera.clearFlags = CameraClearFlags.SolidColor;
        // Transparent black clear, so pixels the reference does not cover have alpha 0.
        captureCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        captureCamera.allowHDR = false;
        captureCamera.allowMSAA = false;
        captureCamera.useOcclusionCulling = false;
        captureCamera.depth = -100f;
        captureCamera.targetTexture = capture;

        // Keep post-processing, shadows and extra colour/depth copies out of the capture.
        UniversalAdditionalCameraData data = go.GetComponent<UniversalAdditionalCameraData>();
        if (data == null)
        {
            data = go.AddComponent<UniversalAdditionalCameraData>();
        }

        data.renderPostProcessing = false;
        data.renderShadows = false;
        data.requiresColorOption = CameraOverrideOption.Off;
        data.requiresDepthOption = CameraOverrideOption.Off;

        return true;
    }

    /// <summary>
    /// Releases the capture target.
    /// </summary>
    void ReleaseTarget()
    {
        // Once released, further calls do nothing.
        if (capture == null)
        {
            return;
        }

        if (captureCamera != null)
        {
            // The camera is detached before the texture it renders into is destroyed.
            captureCamera.targetTexture = null;
        }

        capture.Release();
        Destroy(capture);
        capture = null;
        captureWidth = 0;
        captureHeight = 0;
        // -1 forces the next EnsureUpToDate to render into the new target.
        lastRenderedFrame = -1;
    }

    void OnDestroy()
    {
        ReleaseTarget();

        if (captureCamera != null)
        {
            Destroy(captureCamera.gameObject);
        }
    }
}
