using UnityEngine;

/// <summary>
/// Sizing and placing a loaded model by its renderers' world bounds: measuring it, scaling it
/// uniformly so one of its dimensions matches a target length, and standing it on the ground
/// (lowest point on y = 0) with its footprint centred on the origin.
/// </summary>
public static class ModelPlacement
{
    /// <summary>Union of the world bounds of every renderer whose mesh has triangles. False if there is none.</summary>
    public static bool TryRendererBounds(GameObject model, out Bounds bounds)
    {
        bounds = default(Bounds);
        if (model == null) return false;
        bool has = false;
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
        {
            Mesh mesh = null;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf != null) mesh = mf.sharedMesh;
            if (mesh == null && r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
            if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
            if (!has)
            {
                bounds = r.bounds;
                has = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        return has;
    }

    /// <summary>The model's world height (bounds Y size); 0 when it cannot be measured.</summary>
    public static float MeasuredHeight(GameObject model)
    {
        Bounds b;
        return TryRendererBounds(model, out b) ? b.size.y : 0f;
    }

    /// <summary>
    /// Scales the model uniformly so the dimension <paramref name="mode"/> picks equals
    /// <paramref name="target"/>. Returns that dimension as it was before scaling, or 0 when
    /// nothing was scaled.
    /// </summary>
    public static float NormalizeToFit(GameObject model, float target, ModelFitMode mode)
    {
        Bounds b;
        if (target <= 0f || !TryRendererBounds(model, out b)) return 0f;
        Vector3 s = b.size;
        float size = mode == ModelFitMode.Height ? s.y : Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        if (!(size > 1e-6f) || float.IsInfinity(size)) return 0f;
        model.transform.localScale *= target / size;
        return size;
    }

    /// <summary>Moves the model so its base rests on y = 0 and its footprint centre is at (0, 0) in X/Z.</summary>
    public static bool GroundAndCenter(GameObject model)
    {
        Bounds b;
        if (!TryRendererBounds(model, out b)) return false;
        Vector3 p = model.transform.position;
        p.x -= b.center.x;
        p.z -= b.center.z;
        p.y -= b.min.y;
        model.transform.position = p;
        return true;
    }
}
