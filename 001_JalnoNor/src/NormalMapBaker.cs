using UnityEngine;
using XDPaint;

/// <summary>
/// Encodes the high-poly normals found by <see cref="HighPolyProjector"/> into a tangent-space normal map
/// of the low-poly: per mapped texel the high normal is expressed in the low-poly's tangent frame (tangent
/// orthogonalised against the normal, bitangent signed by the tangent sign) and stored as RGB = n * 0.5 + 0.5.
/// Texels whose ray missed keep the flat normal.
/// </summary>
public class NormalMapBaker : MonoBehaviour
{
    [Tooltip("Pads the baked islands past their seams.")]
    public AOSeamDilator seamDilator;

    [Tooltip("Texels to flood past the baked islands. 0 disables.")]
    public int seamPadPixels = 4;

    [Tooltip("DirectX convention: green points down (the Y component is inverted).")]
    public bool flipGreen;

    /// <summary>Mapped texels of the last bake whose ray met the high-poly.</summary>
    public int lastTexelsEncoded;

    /// <summary>Mapped texels of the last bake whose ray found nothing (left flat).</summary>
    public int lastTexelsMissed;

    /// <summary>Texels of the last bake where the low tangent had to be rebuilt.</summary>
    public int lastTexelsOrthogonalized;

    /// <summary>
    /// Expresses <paramref name="worldDir"/> in the tangent frame of the low-poly surface. Sets
    /// <paramref name="orthogonalized"/> when the tangent was unusable and a frame was built from the
    /// normal alone.
    /// </summary>
    public Vector3 EncodeTexel(Vector3 worldDir, Vector3 lowNormal, Vector3 lowTangent, float tangentSign, out bool orthogonalized)
    {
        orthogonalized = false;
        Vector3 n = lowNormal.sqrMagnitude > 1e-12f ? lowNormal.normalized : Vector3.up;
        Vector3 t = lowTangent - n * Vector3.Dot(n, lowTangent);
        if (t.sqrMagnitude < 1e-10f)
        {
            orthogonalized = true;
            t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
        }
        t.Normalize();
        Vector3 b = Vector3.Cross(n, t) * (tangentSign < 0f ? -1f : 1f);
        Vector3 d = worldDir.sqrMagnitude > 1e-12f ? worldDir.normalized : n;
        Vector3 v = new Vector3(Vector3.Dot(d, t), Vector3.Dot(d, b), Vector3.Dot(d, n));
        // A high normal facing away from the low surface cannot be shown by a tangent map; it is
        // folded onto the visible hemisphere.
        if (v.z < 0f) v.z = 0f;
        return v.sqrMagnitude > 1e-12f ? v.normalized : new Vector3(0f, 0f, 1f);
    }

    /// <summary>
    /// Builds the normal map for the texels the rasterizer mapped, from the hit of each texel. Returns null
    /// when the arrays disagree.
    /// </summary>
    public Texture2D Bake(MeshBakeRasterizer rasterizer, HighPolyProjector.HitSample[] hits)
    {
        lastTexelsEncoded = 0;
        lastTexelsMissed = 0;
        lastTexelsOrthogonalized = 0;
        if (rasterizer == null || hits == null) return null;
        int res = rasterizer.resolution;
        int count = res * res;
        bool[] mapped = rasterizer.texelMapped;
        if (mapped == null || mapped.Length != count || hits.Length != count)
        {
            Debug.LogError("[NormalBake] Texel arrays and hit array disagree on size.");
            return null;
        }
        Vector3[] nrm = rasterizer.texelWorldNormal;
        Vector3[] tan = rasterizer.texelWorldTangent;
        float[] sign = rasterizer.texelTangentSign;
        bool haveSign = sign != null && sign.Length == count;

        Color flat = new Color(0.5f, 0.5f, 1f, 1f);
        Color[] pixels = new Color[count];
        bool[] filled = new bool[count];
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i])
            {
                pixels[i] = new Color(0.5f, 0.5f, 1f, 0f);
                continue;
            }
            filled[i] = true;
            if (!hits[i].mapped)
            {
                pixels[i] = flat;
                lastTexelsMissed++;
                continue;
            }
            bool ortho;
            Vector3 v = EncodeTexel(hits[i].normal, nrm[i], tan != null ? tan[i] : Vector3.zero, haveSign ? sign[i] : 1f, out ortho);
            if (ortho) lastTexelsOrthogonalized++;
            if (flipGreen) v.y = -v.y;
            pixels[i] = new Color(v.x * 0.5f + 0.5f, v.y * 0.5f + 0.5f, v.z * 0.5f + 0.5f, 1f);
            lastTexelsEncoded++;
        }

        if (seamPadPixels > 0) AOSeamDilator.Dilate(pixels, filled, res, res, seamPadPixels, true);

        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
        tex.name = "BakedNormal";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(pixels);
        tex.Apply(false);
        Debug.Log("[NormalBake] Encoded " + lastTexelsEncoded + " texel(s), " + lastTexelsMissed + " missed.");
        return tex;
    }

    /// <summary>Puts <paramref name="tex"/> as the normal map on the sub-mesh's display material.</summary>
    public bool ApplyToMaterial(PaintManager pm, Texture2D tex)
    {
        if (pm == null || tex == null || pm.ObjectForPainting == null) return false;
        Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
        if (rend == null) return false;
        Material[] mats = rend.sharedMaterials;
        if (pm.SubMesh < 0 || pm.SubMesh >= mats.Length || mats[pm.SubMesh] == null) return false;
        Material mat = mats[pm.SubMesh];
        mat.SetTexture("_BumpMap", tex);
        mat.EnableKeyword("_NORMALMAP");
        return true;
    }
}
