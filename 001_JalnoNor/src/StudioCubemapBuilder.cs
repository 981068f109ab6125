using UnityEngine;

/// <summary>
/// Procedural three-point studio cubemap.
///
/// A gradient sky with softbox panels added on top.
///
/// Colors are authored in gamma space and converted to linear when running in
/// LinearSpace via Color.linear, because Unity samples cubemaps as linear.
/// </summary>
public class StudioCubemapBuilder : MonoBehaviour
{
    [Header("Background sky (gamma CSS-specifier space)")]
    public Color skyTop = new Color(1f, 0.98f, 0.95f);
    public Color skyHorizon = new Color(0.6f, 0.6f, 0.62f);
    public Color skyFloor = new Color(0.2f, 0.2f, 0.23f);
    public float skyGain = 0.5f;

    [Header("Softboxes")]
    public bool softboxesEnabled = true;
    public float softboxGain = 1f;
    public Vector3[] softboxDirections = new Vector3[]
    {
        new Vector3(-0.55f, 0.70f, 0.45f),
        new Vector3(0.80f, 0.10f, 0.35f),
        new Vector3(0.15f, 0.55f, -0.85f),
    };
    public float[] softboxHalfWidths = new float[] { 9f, 11f, 14f };
    public float[] softboxHalfHeights = new float[] { 6f, 7f, 2.5f };
    public float[] softboxSoftness = new float[] { 2.5f, 3f, 1.5f };
    public float[] softboxIntensities = new float[] { 20f, 8f, 14f };
    public Color[] softboxColors = new Color[]
    {
        new Color(1f, 0.97f, 0.92f),
        new Color(0.92f, 0.95f, 1f),
        new Color(1f, 1f, 1f),
    };

    [Header("Resolution")]
    public int size = 256;

    [Header("Diagnostics")]
    public bool logBuilds = false;

    Cubemap cached;
    int cachedSize;

    /// <summary>
    /// Public accessor. Builds on first call, rebuilds when the cache is cold
    /// or the size changed.
    /// </summary>
    public Cubemap GetCubemap()
    {
        // The requested size is compared after clamping, so changing size from 300 to 256 reuses
        // the cache (both give 256).
        if (cached != null && cachedSize == ClampedSize()) return cached;
        return Rebuild();
    }

    /// <summary>
    /// Build the cubemap one face at a time, reusing one face-sized pixel buffer.
    /// </summary>
    public Cubemap Rebuild()
    {
        if (cached != null)
        {
            // The previous cubemap is destroyed explicitly, since a Unity texture is not freed
            // when the reference is dropped.
            Destroy(cached);
            cached = null;
        }
        int n = ClampedSize();
        cachedSize = n;
        // A half-float format keeps softbox radiance above 1 (intensities of 8 to 20) instead of
        // clipping it.
        cached = new Cubemap(n, TextureFormat.RGBAHalf, mipChain: true);
        cached.wrapMode = TextureWrapMode.Clamp;
        cached.filterMode = FilterMode.Trilinear;

        CubemapFace[] faces = {
            CubemapFace.PositiveX, CubemapFace.NegativeX,
            CubemapFace.PositiveY, CubemapFace.NegativeY,
            CubemapFace.PositiveZ, CubemapFace.NegativeZ,
        };
        // One buffer serves all six faces; every pixel is overwritten before each SetPixels, so
        // nothing leaks between faces.
        var pix = new Color[n * n];
        for (int fi = 0; fi < faces.Length; fi++)
        {
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres map to (-1, 1): with n = 256, x = 0 gives u ≈ -0.996 and x =
                    // 255 gives u ≈ 0.996.
                    float u = (x + 0.5f) / n * 2f - 1f;
                    float v = (y + 0.5f) / n * 2f - 1f;
                    Vector3 d = DirForFace(faces[fi], u, v).normalized;
                    // Radiance returns linear-space colors.
                    pix[y * n + x] = Radiance(d);
                }
            }
            cached.SetPixels(pix, faces[fi]);
        }
        // Mips are generated so trilinear sampling has blurred levels for rough surfaces. The map
        // stays readable, so pixels can still be read back.
        cached.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        if (logBuilds) Debug.Log($"[StudioCubemapBuilder] built {n} cube, softboxes={(softboxesEnabled ? "on" : "off")}.");
        return cached;
    }

    int ClampedSize()
    {
        // Rounded to a power of two and kept within [8, 512]: 300 gives 256, and 2000 gives 512.
        return Mathf.Clamp(Mathf.ClosestPowerOfTwo(size), 8, 512);
    }

    void OnDestroy()
    {
        if (cached != null) Destroy(cached);
        cached = null;
    }

    /// <summary>
    /// Linear-space radiance in the given direction: the sky plus every softbox panel facing it.
    /// </summary>
    public Color Radiance(Vector3 dir)
    {
        Color c = ToLinear(SkyRadiance(dir)) * Mathf.Max(0f, skyGain);
        if (softboxesEnabled && softboxDirections != null)
        {
            float gain = Mathf.Max(0f, softboxGain);
            for (int i = 0; i < softboxDirections.Length; i++)
            {
                float w = StudioSoftboxMath.PanelWeight(dir, softboxDirections[i],
                    ArrayFloat(softboxHalfWidths, i, 25f),
                    ArrayFloat(softboxHalfHeights, i, 18f),
                    ArrayFloat(softboxSoftness, i, 7f));
                if (w <= 0f) continue;
                float intensity = ArrayFloat(softboxIntensities, i, 3f);
                // Missing colours fall back to white, which is the same in linear and gamma.
                Color col = softboxColors != null && i < softboxColors.Length
                    ? ToLinear(softboxColors[i])
                    : Color.white;
                c += col * (w * intensity * gain);
            }
        }
        // Alpha is reset to 1 because the additions above would otherwise accumulate it.
        c.a = 1f;
        return c;
    }

    Color SkyRadiance(Vector3 dir)
    {
        float y = Mathf.Clamp(dir.y, -1f, 1f);
        if (y >= 0f)
        {
            float t = Mathf.SmoothStep(0f, 1f, y);
            // SmoothStep eases the blend, so the colour stays flat at the horizon and at the
            // zenith.
            return Color.Lerp(skyHorizon, skyTop, t);
        }
        float t2 = Mathf.SmoothStep(0f, 1f, -y);
        return Color.Lerp(skyHorizon, skyFloor, t2);
    }

    // Every color that enters the cubemap is authored as a gamma value. When the
    // project is in LinearSpace, the cubemap must store linear-space radiance
    // because Unity samples cubemaps as linear.
    static Color ToLinear(Color c)
    {
        return QualitySettings.activeColorSpace == ColorSpace.Linear
            ? c.linear
            : c;
    }

    static float ArrayFloat(float[] a, int i, float fallback)
    {
        // Indices beyond the array use the fallback, so the array lengths may differ.
        return (a == null || i >= a.Length) ? fallback : a[i];
    }

    public static Vector3 DirForFace(CubemapFace face, float u, float v)
    {
        switch (face)
        {
            case CubemapFace.PositiveX: return new Vector3( 1f,  -v,  -u);
            case CubemapFace.NegativeX: return new Vector3(-1f,  -v,   u);
            case CubemapFace.PositiveY: return new Vector3( u,    1f,  v);
            case CubemapFace.NegativeY: return new Vector3( u,   -1f, -v);
            case CubemapFace.PositiveZ: return new Vector3( u,   -v,   1f);
            default:                    return new Vector3(-u,   -v,  -1f);
        }
    }
}
