/*
 * Each frame, the cursor casts the pointer ray against the paint raycast mask and places a
 * camera-facing quad at the hit point, sized to the brush diameter and tinted by the De-Ghost
 * state; when any check fails it hides the quad instead. The quad, its material and its ring
 * texture are built once on the first hit by EnsureQuad and BuildRingTexture, then reused.
 * OnDestroy releases all three objects.
 */
using UnityEngine;
using UnityEngine.EventSystems;

// The Ghost/De-Ghost pen cursor: a unit-radius camera-facing ring
// (Hidden/SMP/CursorOverlay) scaled by the DecalSettings radius - shown only
// while ghost is armed, the pointer is over a paintable mesh, and the pointer
// is not over UI.

public class GhostCursor : MonoBehaviour
{
    public Camera viewCamera;
    public GhostToolController ghostTool;
    public DecalSettings brushSettings;          // shared Decal-panel radius
    /// <summary>
    /// World-space radius, used only when brushSettings is not assigned.
    /// </summary>
    public float fallbackRadius = 0.25f;

    public Color ringColor = new Color(0.18f, 0.9f, 0.79f, 1f);
    public Color deGhostColor = new Color(0.635f, 1f, 0f, 1f);  // #A2FF00, De-Ghost cue
    /// <summary>
    /// The ring's peak opacity sits at this fraction of the quad's half-width. Alpha then fades to
    /// zero over ringThicknessFraction on either side: with 0.86 and 0.13 it is opaque at 0.86 and
    /// clear inside 0.73 and beyond 0.99.
    /// </summary>
    public float ringCenterFraction = 0.86f;
    public float ringThicknessFraction = 0.13f;
    /// <summary>
    /// Side length of the ring texture in pixels, floored at 16 when the texture is built.
    /// </summary>
    public int ringTextureSize = 128;

    GameObject quad;
    MeshRenderer quadRenderer;
    Material quadMaterial;
    Texture2D ringTexture;

    /// <summary>
    /// Update stops running while the component is disabled, so the quad is hidden here; otherwise
    /// it would stay at its last position.
    /// </summary>
    void OnDisable()
    {
        if (quad != null) quad.SetActive(false);
    }

    /// <summary>
    /// The material and texture are created with new and are not owned by the quad, so each is
    /// destroyed explicitly.
    /// </summary>
    void OnDestroy()
    {
        if (quadMaterial != null) Destroy(quadMaterial);
        if (ringTexture != null) Destroy(ringTexture);
        if (quad != null) Destroy(quad);
    }

    void Update()
    {
        if (ghostTool == null || !ghostTool.ghostActive) { Hide(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) { Hide(); return; }

        if (!PointerInput.HasDevice()) { Hide(); return; }
        var es = EventSystem.current;
        if (es != null && es.IsPointerOverGameObject()) { Hide(); return; }

        Vector2 pos = PointerInput.Position();
        Ray ray = viewCamera.ScreenPointToRay(pos);
        if (!Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity,
                OrientationGizmo.PaintRaycastMask())) { Hide(); return; }

        EnsureQuad();

        float r = brushSettings != null ? brushSettings.radius : fallbackRadius;
        Transform camT = viewCamera.transform;
        quad.transform.position = hit.point;
        // Aligning the quad's forward with the camera's forward turns its visible face toward the
        // viewer and keeps it upright on screen.
        quad.transform.rotation = Quaternion.LookRotation(camT.forward, camT.up);
        // The primitive quad is one unit wide, so a scale of 2r gives a half-width of r. The
        // ring's outer fade therefore ends just inside the brush radius.
        quad.transform.localScale = Vector3.one * (2f * r);

        // De-Ghost cue: recolor the ring while the tool reports De-Ghost.
        bool deRevealCursor = ghostTool != null && ghostTool.IsDeGhostCursor();
        if (quadMaterial != null) quadMaterial.color = deRevealCursor ? deGhostColor : ringColor;

        quad.SetActive(true);
    }

    void Hide()
    {
        // The activeSelf check skips a redundant SetActive call on every frame the cursor stays
        // hidden.
        if (quad != null && quad.activeSelf) quad.SetActive(false);
    }

    // A unit quad with a soft-edged transparent annulus, so the ghost
    // footprint edge never reads as a sharp shape against the model.
    void EnsureQuad()
    {
        if (quad != null) return;

        quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "GhostCursorRing";
        quad.transform.SetParent(transform, false);

        // The primitive's collider is removed so the ring adds no collider that ray casts could
        // hit.
        Collider quadCol = quad.GetComponent<Collider>();
        if (quadCol != null) Object.Destroy(quadCol);

        quadRenderer = quad.GetComponent<MeshRenderer>();
        quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        quadRenderer.receiveShadows = false;

        Shader sh = Shader.Find("Hidden/SMP/CursorOverlay");
        if (sh == null) sh = Shader.Find("Unlit/Transparent");
        quadMaterial = new Material(sh);
        quadMaterial.color = ringColor;
        // Texture pixels are white with only alpha varying, so the material color alone sets the
        // ring's tint.
        quadMaterial.mainTexture = BuildRingTexture();
        quadRenderer.material = quadMaterial;

        quad.SetActive(false);
    }

    Texture2D BuildRingTexture()
    {
        if (ringTexture != null) return ringTexture;

        int size = Mathf.Max(16, ringTextureSize);
        ringTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        ringTexture.wrapMode = TextureWrapMode.Clamp;
        ringTexture.filterMode = FilterMode.Bilinear;

        float center = Mathf.Clamp01(ringCenterFraction);
        float halfBand = Mathf.Max(0.01f, ringThicknessFraction);
        var pixels = new Color[size * size];
        // h maps pixel indices onto -1..1 from the centre: for size 128, h is 63.5, so x = 0 gives
        // dx = -1 and x = 127 gives dx = 1.
        float h = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x - h) / h;
                float dy = (y - h) / h;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float dist = Mathf.Abs(d - center);
                float a = 1f - Mathf.Clamp01(dist / halfBand);
                a = a * a * (3f - 2f * a);   // smoothstep falloff
                // Pixels outside the unit circle, such as the corners, are forced fully
                // transparent.
                if (d > 1f) a = 0f;
                pixels[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        }

        ringTexture.SetPixels(pixels);
        ringTexture.Apply(false, false);
        return ringTexture;
    }
}
