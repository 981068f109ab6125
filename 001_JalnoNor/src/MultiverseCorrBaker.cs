using UnityEngine;
using XDPaint;

/// <summary>
/// Bakes a Multiverse correspondence map: each texel of a target sub-mesh is projected along its normal
/// (from a cage on both sides) onto the foreign reference's collider, and the reference UV it lands on is
/// stored as RG (B = 1, A = 1 where found). The result goes into <see cref="MultiverseCorrCache"/>.
/// </summary>
public class MultiverseCorrBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public MeshBakeRasterizer rasterizer;
    public MultiverseCorrCache corrCache;

    [Tooltip("Map resolution.")]
    public int resolution = 512;

    [Tooltip("Search distance on each side of the surface, as a fraction of the target's bounds diagonal.")]
    public float cageFraction = 0.05f;

    /// <summary>Bakes and caches the map of <paramref name="target"/> against <paramref name="reference"/>; null on failure.</summary>
    public Texture2D Bake(PaintManager target, Collider reference)
    {
        if (target == null || reference == null || target.ObjectForPainting == null) return null;
        Mesh mesh = PaintEngine.GetPaintManagerMesh(target);
        if (mesh == null) return null;
        if (rasterizer == null) rasterizer = FindObjectOfType<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = gameObject.AddComponent<MeshBakeRasterizer>();
        rasterizer.resolution = resolution;
        if (!rasterizer.Rasterize(mesh, target.ObjectForPainting.transform, Mathf.Clamp(target.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1)))) return null;

        float cage = Mathf.Max(1e-4f, mesh.bounds.size.magnitude * target.ObjectForPainting.transform.lossyScale.magnitude * cageFraction);
        int count = resolution * resolution;
        Color[] px = new Color[count];
        for (int i = 0; i < count; i++)
        {
            if (!rasterizer.texelMapped[i]) continue;
            Vector3 n = rasterizer.texelWorldNormal[i];
            RaycastHit hit;
            if (reference.Raycast(new Ray(rasterizer.texelWorldPos[i] + n * cage, -n), out hit, cage * 2f)
                || reference.Raycast(new Ray(rasterizer.texelWorldPos[i] - n * cage, n), out hit, cage * 2f))
                px[i] = new Color(hit.textureCoord.x, hit.textureCoord.y, 1f, 1f);
        }
        Texture2D tex = new Texture2D(resolution, resolution, TextureFormat.RGBAFloat, false, true);
        tex.filterMode = FilterMode.Point;
        tex.SetPixels(px);
        tex.Apply(false);
        if (corrCache != null) corrCache.Store(target, tex);
        return tex;
    }
}
