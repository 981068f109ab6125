using UnityEngine;

/// <summary>
/// Renders a capsule-shaped brush mask (two discs joined by their tangent
/// hull) into a render texture, used to fill between two stroke samples.
/// </summary>
public class CapsuleBrushRenderer : MonoBehaviour
{
    public Material material;
    public int maskSize = 256;

    private RenderTexture maskRT;

    /// <summary>Half-extent (texture px) of the area covered by the last mask
    /// built: half the segment length plus the larger radius plus a 2 px margin.</summary>
    public float lastHalfExtentPx = 1f;

    private static readonly int ID_AxA = Shader.PropertyToID("_AxA");
    private static readonly int ID_AxB = Shader.PropertyToID("_AxB");
    private static readonly int ID_RadA = Shader.PropertyToID("_RadA");
    private static readonly int ID_RadB = Shader.PropertyToID("_RadB");
    private static readonly int ID_Soft = Shader.PropertyToID("_Soft");
    private static readonly int ID_ColA = Shader.PropertyToID("_ColA");
    private static readonly int ID_ColB = Shader.PropertyToID("_ColB");

    public void EnsureMaterial()
    {
        if (material != null) return;
        Shader sh = Shader.Find("Hidden/SMP/CapsuleBrush");
        if (sh != null)
        {
            material = new Material(sh);
            material.name = "SMP_CapsuleBrush";
        }
        else
        {
            Debug.LogWarning("[CapsuleBrushRenderer] Shader 'Hidden/SMP/CapsuleBrush' not found " +
                "(add it to Always Included Shaders for builds).");
        }
    }

    private void EnsureRT()
    {
        // At least 16 px. Only width is compared because the texture is always square.
        int size = Mathf.Max(16, maskSize);
        if (maskRT != null && maskRT.width == size) return;
        // The old texture is released before one of the new size replaces it.
        if (maskRT != null) maskRT.Release();
        maskRT = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32);
        maskRT.name = "SMP_CapsuleMask";
        maskRT.wrapMode = TextureWrapMode.Clamp;
        maskRT.filterMode = FilterMode.Bilinear;
        maskRT.Create();
    }

    /// <summary>
    /// Render a capsule mask into maskRT and return it.
    /// segLenPx = distance between the two disc centers in texture px; rApx/rBpx the
    /// disc radii in texture px; colA/colB the colors at each end (alpha forced to 1);
    /// softPx the edge falloff width (at least 0.5 px).
    /// </summary>
    public RenderTexture BuildMask(float segLenPx, float rApx, float rBpx, Color colA, Color colB, float softPx)
    {
        EnsureMaterial();
        EnsureRT();
        if (material == null || maskRT == null) return null;
        // Quad spans [-lastHalfExtentPx, lastHalfExtentPx] texture px around the segment midpoint,
        // with a 2 px margin.
        float maxR = Mathf.Max(rApx, rBpx);
        // The floor of 1 keeps hh finite for a zero-length segment with zero radii.
        lastHalfExtentPx = Mathf.Max(1f, segLenPx * 0.5f + maxR + 2f);
        // Shader values are in units of the half extent, so the quad spans [-1, 1]. Example:
        // segment 20 with radii 5 and 8 gives a half extent of 20, ends at -0.5 and 0.5, radii
        // 0.25 and 0.4.
        float hh = 1f / lastHalfExtentPx;
        float axA = -(segLenPx * 0.5f) * hh;
        float axB = (segLenPx * 0.5f) * hh;
        colA.a = 1f;
        colB.a = 1f;
        // The segment lies along the y axis, centred on the quad.
        material.SetVector(ID_AxA, new Vector4(0f, axA, 0f, 0f));
        material.SetVector(ID_AxB, new Vector4(0f, axB, 0f, 0f));
        material.SetFloat(ID_RadA, rApx * hh);
        material.SetFloat(ID_RadB, rBpx * hh);
        material.SetFloat(ID_Soft, Mathf.Max(0.5f, softPx) * hh);
        material.SetColor(ID_ColA, colA);
        material.SetColor(ID_ColB, colB);
        Graphics.Blit(Texture2D.whiteTexture, maskRT, material);
        // The same texture is returned every call, so the caller must use it before the next
        // BuildMask.
        return maskRT;
    }

    public void OnDestroy()
    {
        if (maskRT != null)
        {
            maskRT.Release();
            maskRT = null;
        }
    }
}
