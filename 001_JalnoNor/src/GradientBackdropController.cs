using UnityEngine;

/// <summary>
/// A soft studio gradient behind the model: a quad near the camera's far plane, lighter in the
/// middle where the model sits and darker toward the edges, tinted from the camera's background
/// colour. It can be switched off, and is hidden for the length of a screenshot that needs the
/// plain background.
/// </summary>
public class GradientBackdropController : MonoBehaviour
{
    [Tooltip("Camera the backdrop sits behind everything for; the main camera when empty.")]
    public Camera targetCamera;
    [Tooltip("Whether the gradient shows (the Lighting panel's On/Off).")]
    public bool backdropEnabled = true;
    [Tooltip("How much lighter than the background colour the centre is.")]
    [Range(0f, 1f)] public float centreLift = 0.12f;
    [Tooltip("How much darker than the background colour the corners are.")]
    [Range(0f, 1f)] public float edgeDarken = 0.2f;
    [Tooltip("Pixel size of the generated gradient texture.")]
    public int textureSize = 256;

    private GameObject quad;
    private Texture2D gradient;
    private bool captureHidden;

    private void Start()
    {
        Build();
        Apply();
    }

    private void OnDestroy()
    {
        if (quad != null) Destroy(quad);
        if (gradient != null) Destroy(gradient);
    }

    /// <summary>Turns the gradient on or off.</summary>
    public void SetEnabled(bool on)
    {
        backdropEnabled = on;
        if (on && quad == null) Build();
        Apply();
    }

    /// <summary>Hides the gradient while a capture runs (true) and brings it back after (false).</summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        Apply();
    }

    private void Apply()
    {
        if (quad != null) quad.SetActive(backdropEnabled && !captureHidden);
    }

    private void Build()
    {
        Camera cam = targetCamera != null ? targetCamera : Camera.main;
        if (cam == null || quad != null) return;

        int s = Mathf.Max(8, textureSize);
        Color bg = cam.backgroundColor;
        Color light = Color.Lerp(bg, Color.white, centreLift);
        Color dark = Color.Lerp(bg, Color.black, edgeDarken);
        Color32[] px = new Color32[s * s];
        float half = (s - 1) * 0.5f;
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float dx = (x - half) / half, dy = (y - half) / half;
                // 0 at the centre, 1 at the corners, eased so the middle stays broad.
                float t = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / 1.41421356f);
                Color c = Color.Lerp(light, dark, t * t * (3f - 2f * t));
                c.a = 1f;
                px[y * s + x] = c;
            }
        }
        gradient = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "GradientBackdrop", wrapMode = TextureWrapMode.Clamp };
        gradient.SetPixels32(px);
        gradient.Apply();

        // Just inside the far plane, big enough to fill a wide window.
        float dist = cam.farClipPlane * 0.95f;
        float h = 2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float w = h * Mathf.Max(cam.aspect, 1f) * 1.5f;
        Mesh mesh = JalnoNor.AssetForge.MeshBuild.MakeZFacingQuad(0f, dist, -h * 0.75f, w, h * 1.5f, true);
        mesh.name = "Gradient Backdrop";

        quad = new GameObject("Gradient Backdrop");
        quad.transform.SetParent(cam.transform, false);
        quad.AddComponent<MeshFilter>().sharedMesh = mesh;
        Material mat = JalnoNor.AssetForge.IconSurfaceMaterial.BuildPaintMaterial("Gradient Backdrop", gradient);
        quad.AddComponent<MeshRenderer>().sharedMaterial = mat;
        quad.AddComponent<PaintSurfaceExclude>();
    }
}
