using UnityEngine;

/// <summary>
/// Lays a generated image down as paint on the active layer, at the place and
/// size the highlight square had on screen.
/// </summary>
public class NanoBananaProjector : MonoBehaviour
{

    public LayerManager layerManager;
    public Camera viewCamera;
    public BrushAngleCutoff brushAngle;
    public PaintEngine paintEngine;

    /// <summary>What the last Project() call got back from the layer fill.</summary>
    public int lastPainted;

    /// <summary>Writes <paramref name="image"/> into <paramref name="regionScreen"/>
    /// (screen pixels) on the active layer, under <paramref name="opacity"/>.
    /// Returns the fill's result, or 0 if nothing was attempted (no layer manager,
    /// image or camera, or a region under 2 pixels).</summary>
    public int Project(Texture2D image, Rect regionScreen, float opacity, bool seamFix)
    {
        lastPainted = 0;
        if (layerManager == null || image == null) return 0;
        if (viewCamera == null) return 0;
        // Under 2 pixels on either side is treated as nothing to paint.
        if (regionScreen.width < 2 || regionScreen.height < 2) return 0;

        // The corners in order round the rectangle; the UVs are derived from this
        // array's indices.
        Vector2[] corners = new Vector2[4];
        // In order xMin,yMin then xMax,yMin then xMax,yMax then xMin,yMax; reordering would flip
        // or twist the image on the surface.
        corners[0] = new Vector2(regionScreen.xMin, regionScreen.yMin);
        corners[1] = new Vector2(regionScreen.xMax, regionScreen.yMin);
        corners[2] = new Vector2(regionScreen.xMax, regionScreen.yMax);
        corners[3] = new Vector2(regionScreen.xMin, regionScreen.yMax);

        // Projection times world-to-camera, in that order, takes world points to clip space.
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        // The camera's forward direction.
        Vector3 viewNormal = viewCamera.transform.forward;
        // With no angle cutoff the value is 0.
        float maxAngleCos = brushAngle != null ? brushAngle.MaxAngleCos() : 0f;

        // opacity is clamped to 0..1 and the feather to at least 0 before they reach the fill;
        // lastPainted holds whatever the fill returns.
        lastPainted = layerManager.FillScreenRegionOverlay(
            corners, vp, viewCamera.pixelRect, viewNormal, maxAngleCos,
            image, regionScreen.center,
            new Vector2(regionScreen.width, regionScreen.height),
            0f, false, Mathf.Clamp01(opacity), false, 0.5f, seamFix,
            Mathf.Max(0f, featherPx), false, true);
        return lastPainted;
    }

    /// <summary>Feather width passed to the fill, clamped at zero.</summary>
    public float featherPx = 6f;
}
