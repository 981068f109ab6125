/*
 * Each frame, Update takes the builder's wind mesh and, whenever it differs from the bound one,
 * Capture puts the old mesh back and records the new mesh's rest vertices and height range. While
 * strength is above zero, each vertex is rebuilt from its rest position and pushed along the
 * normalised wind direction. The push grows with height squared and pulses with a travelling sine.
 * The result is written to the bound mesh.
 */
using UnityEngine;

/// <summary>
/// Sways the grass in the viewport: bends the wind mesh's vertices sideways by an amount that
/// grows with their height above the roots, with a phase that travels across the field. Strength
/// 0 puts the rest vertices back.
/// </summary>
public class GrassWind : MonoBehaviour
{
    public GrassCardBuilder builder;
    public GrassController grass;

    [Tooltip("Sideways bend, in metres at the tallest tip, at full strength.")]
    public float maxBend = 0.35f;
    [Tooltip("Gust cycles per second.")]
    public float frequency = 0.8f;
    [Tooltip("Phase change per metre along the wind direction.")]
    public float waveLength = 0.6f;
    [Tooltip("Direction the wind blows in (XZ).")]
    public Vector2 direction = new Vector2(1f, 0.3f);

    /// <summary>Current strength, 0..1.</summary>
    public float strength;

    private Mesh boundMesh;
    private Vector3[] restVertices;
    private float minY, maxY;
    private float clock;

    /// <summary>Sets the strength (0..1); 0 restores the mesh at once.</summary>
    public void SetStrength(float value)
    {
        strength = Mathf.Clamp01(value);
        if (strength <= 0f) Restore();
    }

    private void Update()
    {
        Mesh mesh = builder != null ? builder.lastWindMesh : null;
        if (mesh == null || (grass != null && !grass.IsGrassCardLoaded()))
        {
            // With no card loaded, the binding is dropped without writing rest vertices back, so
            // the next mesh is captured fresh.
            boundMesh = null;
            restVertices = null;
            return;
        }
        if (mesh != boundMesh) Capture(mesh);
        if (strength <= 0f || restVertices == null) return;

        clock += Time.deltaTime;
        Vector2 dir = direction.sqrMagnitude > 0f ? direction.normalized : Vector2.right;
        // Floored so a flat mesh, with every vertex at one height, does not divide by zero.
        float span = Mathf.Max(1e-4f, maxY - minY);
        Vector3[] v = new Vector3[restVertices.Length];
        for (int i = 0; i < v.Length; i++)
        {
            Vector3 p = restVertices[i];
            float h = Mathf.Clamp01((p.y - minY) / span);
            float phase = (p.x * dir.x + p.z * dir.y) * waveLength;
            // Gust stays within 0.6..1, so blades sway around a lean and never swing back past
            // rest.
            float gust = 0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * frequency * clock + phase);
            // Height squared keeps roots still: halfway up with maxBend 0.35, strength 1 and gust
            // 1 gives 0.35 × 0.25 = 0.0875 m.
            float bend = maxBend * strength * gust * h * h;
            v[i] = new Vector3(p.x + dir.x * bend, p.y, p.z + dir.y * bend);
        }
        boundMesh.vertices = v;
    }

    private void Capture(Mesh mesh)
    {
        // The previously bound mesh gets its rest vertices back before the binding moves to the
        // new mesh.
        Restore();
        boundMesh = mesh;
        restVertices = mesh.vertices;
        minY = float.MaxValue;
        maxY = float.MinValue;
        foreach (Vector3 p in restVertices)
        {
            minY = Mathf.Min(minY, p.y);
            maxY = Mathf.Max(maxY, p.y);
        }
    }

    private void Restore()
    {
        if (boundMesh != null && restVertices != null) boundMesh.vertices = restVertices;
    }
}
