using UnityEngine;

/// <summary>
/// A retopology vertex: where it was placed on the model and the model's surface normal there;
/// it is shown lifted along the normal so it does not sink into the surface.
/// </summary>
public class RetopoVertex
{
    public Vector3 basePosition;
    public Vector3 normal;

    public RetopoVertex(Vector3 position, Vector3 surfaceNormal)
    {
        basePosition = position;
        normal = surfaceNormal.sqrMagnitude > 1e-12f ? surfaceNormal.normalized : Vector3.up;
    }

    /// <summary>The position lifted by offset along the normal.</summary>
    public Vector3 Displayed(float offset)
    {
        return basePosition + normal * offset;
    }
}
