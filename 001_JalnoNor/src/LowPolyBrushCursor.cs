using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A translucent circle that shows where the brush will land and how big it is.
///
/// Without it the operator is painting blind: the brush silently picks up every
/// triangle within brushRadius, so an oversized brush swallows a large area
/// with no way to see it coming. The ring goes red while the button is down so
/// the operator knows what is actually being painted.
/// </summary>
public class LowPolyBrushCursor : MonoBehaviour
{
    public LowPolyBrushTool tool;
    public Vector3 lastHitPoint;
    public bool onSurface;
    public Color idleColor = new Color(1f, 0.78f, 0.25f, 0.95f); // hover: amber
    public Color paintingColor = new Color(1f, 0.05f, 0.05f, 1f); // dragging: red
    public int segments = 48;

    // The ring is drawn as a filled annulus (a band with real thickness), not
    // line segments, so it can carry translucent vertex colours.
    public float thicknessFraction = 0.06f;  // band width as a fraction of the radius
    public float liftFraction = 0.05f;       // float it off the surface along the normal

    // A ring that is drawn smaller than this many screen pixels reads as a dot,
    // and the brush looks tiny even when it is not. Below it the ring is drawn at
    // THIS size instead (see ScreenClampedRadius). The ring is display-only - it
    // never changes what gets painted. 0 = off (exact size, can be a dot).
    public float minPixelRadius = 6f;
    public bool alwaysOnTop = true;
    public bool showCentreDot = true;

    GameObject ringObject;
    MeshRenderer ringRenderer;
    Mesh ringMesh;
    Material ringMaterial;
    int builtSegments = -1;
    bool warnedClamped;

    void Awake()
    {
        // Looks on this object first, then anywhere in the scene.
        if (tool == null) tool = GetComponent<LowPolyBrushTool>();
        if (tool == null) tool = FindObjectOfType<LowPolyBrushTool>();
    }

    void Start()
    {
        // A silent no-op looks exactly like "the script is missing", so say which
        // it is.
        if (tool == null)
        {
            Debug.LogWarning("[LowPolyBrush] Cursor is alive on '"
                             + gameObject.name + "' but found NO LowPolyBrushTool in the scene, "
                             + "so it has no radius to draw and will stay hidden.");
            return;
        }
        Debug.Log("[LowPolyBrush] Cursor alive on '" + gameObject.name + "' in scene '"
                  + gameObject.scene.name + "', brushRadius " + tool.brushRadius + " world units.");
    }

    void LateUpdate()
    {
        // Without a tool or a camera there is no radius and no ray, so the ring stays hidden.
        if (tool == null || tool.viewCamera == null) { Hide(); return; }

        var cam = tool.viewCamera;
        RaycastHit hit;
        if (!Physics.Raycast(cam.ScreenPointToRay(PointerInput.Position()),
                             out hit, Mathf.Infinity))
        {
            Hide();
            return;
        }
        // Only draw on the painting mesh, not the low poly we may have just made.
        if (tool.highPoly == null || hit.collider == null ||
            hit.collider.transform != tool.highPoly.transform)
        {
            Hide();
            return;
        }

        onSurface = true;
        lastHitPoint = hit.point;
        EnsureRing();
        ringObject.SetActive(true);

        // The radius is in WORLD units, the same as the brush's own hit test.
        float worldR = Mathf.Max(0.0001f, tool.brushRadius);
        // THIS is the size the ring is actually drawn at. The hit test still uses
        // tool.brushRadius, so clamping here only stops a tiny brush reading as a dot.
        float ringR = ScreenClampedRadius(cam, hit.point, worldR);
        // The 1% margin keeps float noise from raising the warning when the clamp barely differs.
        // warnedClamped limits it to once per component.
        if (ringR > worldR * 1.01f && !warnedClamped)
        {
            warnedClamped = true;
            Debug.LogWarning("[LowPolyBrush] brushRadius " + worldR + " is under "
                             + minPixelRadius + " pixels here, so the ring is drawn bigger than the brush"
                             + " really is. The brush is SMALLER than it looks. Raise brushRadius or move"
                             + " the camera closer.");
        }
        // The lift scales with the drawn radius, so the ring clears the surface by the same
        // proportion at any size. LookRotation points local +Z along the normal, and the mesh lies
        // in XY, so the ring sits flat on the surface.
        ringObject.transform.position = hit.point + hit.normal * (ringR * liftFraction);
        ringObject.transform.rotation = Quaternion.LookRotation(hit.normal);
        // Uniform scale by the radius, because the mesh is built at unit radius.
        ringObject.transform.localScale = new Vector3(ringR, ringR, ringR);

        Color c = tool.IsPainting() ? paintingColor : idleColor;
        LowPolyOverlayMaterial.SetColor(ringMaterial, c);
    }

    /// <summary>
    /// The world radius a ring should actually be drawn at so that it never
    /// shrinks below <c>minPixelRadius</c> screen pixels.
    ///
    /// Exactly the size when the surface is far enough from the camera; bigger
    /// (a fixed <c>minPixelRadius</c> pixels across) when one pixel covers more
    /// world space, so the ring never collapses into a dot. The hit test is left
    /// untouched (see PaintAt): this clamp is display-only.
    /// </summary>
    public float ScreenClampedRadius(Camera cam, Vector3 point, float worldRadius)
    {
        if (cam == null || minPixelRadius <= 0f) return worldRadius;
        Vector3 onScreen = cam.WorldToScreenPoint(point);
        // The hit point goes to screen space and back so the centre and the point one pixel to the
        // right share the same depth. Their difference is the world length one pixel spans at that
        // depth, whatever the variable name says.
        Vector3 centre = cam.ScreenToWorldPoint(onScreen);
        float pixelsPerWorldUnit =
            (cam.ScreenToWorldPoint(onScreen + new Vector3(1f, 0f, 0f)) - centre).magnitude;
        // A zero step gives no usable pixel size, so the exact radius is returned.
        if (pixelsPerWorldUnit <= 0f) return worldRadius;
        // At a depth where one pixel spans 0.01 world units, a minPixelRadius of 6 gives 0.06. A
        // brushRadius of 0.25 is kept as is; a brushRadius of 0.02 is drawn at 0.06.
        float clampedRadius = minPixelRadius * pixelsPerWorldUnit;
        return Mathf.Max(worldRadius, clampedRadius);
    }

    public void Hide()
    {
        onSurface = false;
        if (ringObject != null) ringObject.SetActive(false);
    }

    // ----- Ring -----

    /// <summary>
    /// The ring is a real mesh: a flat annulus in the XY plane, which the
    /// localScale turns into a world-radius band. Being a mesh it carries vertex
    /// colours, so it can be translucent.
    /// </summary>
    void EnsureRing()
    {
        if (ringObject == null)
        {
            ringObject = new GameObject("LowPolyBrushCursorRing");
            ringObject.AddComponent<MeshFilter>();
            ringRenderer = ringObject.AddComponent<MeshRenderer>();
            ringRenderer.shadowCastingMode = ShadowCastingMode.Off;
            ringRenderer.receiveShadows = false;
            ringRenderer.sharedMaterial = GetRingMaterial();
        }

        // Rebuilds when segments changes at runtime. builtSegments starts at -1, so the first call
        // always builds.
        if (ringMesh == null || builtSegments != segments)
        {
            BuildRingMesh();
        }
    }

    void BuildRingMesh()
    {
        // At least 8 segments are always used. builtSegments still records the raw value, so the
        // change check in EnsureRing compares like with like.
        int n = Mathf.Max(8, segments);
        builtSegments = segments;

        // Half-width of the band at unit radius. The default 0.06 gives inner 0.97 and outer 1.03.
        float halfBand = Mathf.Clamp(thicknessFraction, 0.005f, 0.5f) * 0.5f;
        float inner = 1f - halfBand;
        float outer = 1f + halfBand;

        // Two rings of vertices so the band has real thickness and can be filled.
        int ringVertCount = n * 2;
        bool hasDot = showCentreDot;
        int extra = hasDot ? 4 : 0;
        int vertCount = ringVertCount + extra;

        var verts = new Vector3[vertCount];
        for (int i = 0; i < n; i++)
        {
            float a = (i / (float)n) * Mathf.PI * 2f;
            float cos = Mathf.Cos(a);
            float sin = Mathf.Sin(a);
            // Even indices are inner vertices and odd indices are outer ones, one pair per angle.
            // The triangle indices below rely on this layout.
            verts[i * 2 + 0] = new Vector3(cos * inner, sin * inner, 0f);
            verts[i * 2 + 1] = new Vector3(cos * outer, sin * outer, 0f);
        }

        // The band is 2 triangles per segment, plus 2 for the centre dot.
        var tris = new int[n * 6 + (hasDot ? 6 : 0)];

        for (int i = 0; i < n; i++)
        {
            // The last segment wraps back to pair 0, so the band closes.
            int j = (i + 1) % n;
            int a0 = i * 2 + 0, a1 = i * 2 + 1;
            int b0 = j * 2 + 0, b1 = j * 2 + 1;
            int t = i * 6;
            tris[t + 0] = a0; tris[t + 1] = a1; tris[t + 2] = b1;
            tris[t + 3] = a0; tris[t + 4] = b1; tris[t + 5] = b0;
        }

        if (hasDot)
        {
            int d = n * 2;          // base of the 4 self-contained dot vertices
            // The dot's half-size is 1.5 band half-widths, which is 0.045 of the radius with the
            // defaults.
            float s = halfBand * 1.5f;
            verts[d + 0] = new Vector3(-s, -s, 0f);
            verts[d + 1] = new Vector3(-s, s, 0f);
            verts[d + 2] = new Vector3(s, s, 0f);
            verts[d + 3] = new Vector3(s, -s, 0f);

            int t = n * 6;
            tris[t + 0] = d + 0; tris[t + 1] = d + 1; tris[t + 2] = d + 2;
            tris[t + 3] = d + 0; tris[t + 4] = d + 2; tris[t + 5] = d + 3;
        }

        if (ringMesh == null)
        {
            ringMesh = new Mesh();
            ringMesh.name = "LowPolyBrushCursorRingMesh";
        }
        ringMesh.Clear();
        ringMesh.SetVertices(new System.Collections.Generic.List<Vector3>(verts));

        var colors = new Color[vertCount];
        // Vertex colours stay white. The tint comes from the material colour, which is set every
        // frame in LateUpdate.
        for (int i = 0; i < vertCount; i++) colors[i] = Color.white;
        ringMesh.colors = colors;

        ringMesh.SetTriangles(tris, 0);
        ringMesh.RecalculateBounds();

        ringObject.GetComponent<MeshFilter>().sharedMesh = ringMesh;
    }

    Material GetRingMaterial()
    {
        if (ringMaterial != null) return ringMaterial;

        ringMaterial = LowPolyOverlayMaterial.Create("Cursor", idleColor, alwaysOnTop);
        // The Overlay queue draws after opaque geometry.
        ringMaterial.renderQueue = (int)RenderQueue.Overlay; // ring + hover, never under the model
        return ringMaterial;
    }
}
