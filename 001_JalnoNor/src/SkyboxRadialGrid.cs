using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Panoramic wireframe (Skybox-paint) overlay - a radial, sphere-aligned grid instead of a
/// cartesian grid. Rings of constant azimuth run from nadir to zenith; the cardinal meridians
/// and the major rings draw brighter, and short segments mark the horizon at the four
/// cardinal headings.
///
/// Built on first activation, no scene-wide state. Uses MeshTopology.Lines (GPU line-list;
/// not Unity's debug Gizmo lines).
/// </summary>
public class SkyboxRadialGrid : MonoBehaviour
{
    // === Look tunables ===
    public float majorStepDeg = 15f;        // azimuth ring spacing
    public float minorStepDeg = 5f;         // secondary rings between them
    public float elevationSampleDeg = 4f;   // segment resolution along a ring
    public float horizonMarkHalfDeg = 6f;   // half-width of the horizon marks
    public Color minorColor = new Color(0.32f, 0.32f, 0.32f, 1f);
    public Color majorColor = new Color(0.55f, 0.55f, 0.55f, 1f);
    // Meridians through Z (azimuth 0/180) use zAxisColor, those through X (azimuth 90/270)
    // use xAxisColor, the horizon marks horizonColor.
    public Color zAxisColor = new Color(0.25f, 0.45f, 1f, 1f);
    public Color xAxisColor = new Color(1f, 0.30f, 0.28f, 1f);
    public Color horizonColor = new Color(0.25f, 0.95f, 0.35f, 1f);

    public bool visible = false;

    private GameObject lineRoot;
    private Material[] materials;

    public void SetVisible(bool on)
    {
        visible = on;
        if (on) { EnsureBuilt(); }
        if (lineRoot != null) { lineRoot.SetActive(on); }
    }

    /// <summary>
    /// Recenters the dome on the current model: the root is translated to the center
    /// and scaled by the radius (the mesh is a unit sphere).
    /// </summary>
    public void SetCenterAndRadius(Vector3 center, float radius)
    {
        // Does nothing before the first build; the position and scale are not stored for later.
        if (lineRoot == null) { return; }
        lineRoot.transform.position = center;
        // Scale floor of 0.01 keeps a zero or negative radius from collapsing or flipping the
        // dome.
        lineRoot.transform.localScale = Vector3.one * Mathf.Max(0.01f, radius);
    }

    private void OnDestroy()
    {
        if (lineRoot != null) { Destroy(lineRoot); }
        if (materials != null)
        {
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null) { Destroy(materials[i]); }
            }
        }
    }

    private void EnsureBuilt()
    {
        if (lineRoot != null) { return; }

        List<Vector3> minorVertices = new List<Vector3>();
        List<Vector3> majorVertices = new List<Vector3>();
        List<Vector3> meridianVertices = new List<Vector3>();
        List<Vector3> xAxisVertices = new List<Vector3>();
        List<Vector3> horizonVertices = new List<Vector3>();

        // Steps are floored so a zero or negative setting cannot stall the loops; major is kept at
        // least as wide as minor, so a major ring always falls on a minor step.
        float minor = Mathf.Max(1f, minorStepDeg);
        float major = Mathf.Max(minor, majorStepDeg);
        // Clamped to 1..15 degrees, so each ring gets between 12 and 180 segments from pole to
        // pole.
        float sampleStep = Mathf.Clamp(elevationSampleDeg, 1f, 15f);

        // --- Longitude rings: azimuth fixed, elevation walked along ---
        // Minor rings draw only every other segment.
        for (float az = 0f; az < 359.99f; az += minor)
        {
            // Cardinal headings (0, 90, 180, 270) go to the axis buckets first, so they never also
            // land in the major bucket.
            bool cardinal = NearlyMultiple(az, 90f);
            bool major5 = !cardinal && NearlyMultiple(az, major);
            List<Vector3> dest;
            if (cardinal)
            {
                // 0 and 180 lie on the Z axis, 90 and 270 on the X axis (see Dir).
                dest = NearlyMultiple(az, 180f) ? meridianVertices : xAxisVertices;
            }
            else
            {
                dest = major5 ? majorVertices : minorVertices;
            }
            // Only minor rings are dashed; cardinal and major rings keep every segment.
            bool dense = cardinal || major5;
            int sampleIndex = 0;
            for (float elev = -90f; elev < 89.99f; elev += sampleStep)
            {
                // Even sample indices are drawn and odd ones skipped, so a minor ring shows dash,
                // gap, dash.
                if (dense || sampleIndex % 2 != 1)
                {
                    // Clamped so the last segment stops at the zenith instead of running past 90
                    // degrees.
                    float top = Mathf.Min(elev + sampleStep, 90f);
                    dest.Add(Dir(az, elev));
                    dest.Add(Dir(az, top));
                }
                sampleIndex++;
            }
        }

        // --- Horizon tick marks at the cardinal headings ---
        float half = Mathf.Max(1f, horizonMarkHalfDeg);
        for (int quadrant = 0; quadrant < 4; quadrant++)
        {
            float center = quadrant * 90f;
            // Walks the heading in 2-degree steps across the mark; with half = 6 that gives six
            // segments from -6 to +6 degrees about each cardinal.
            for (float elev = -half; elev < half - 0.01f; elev += 2f)
            {
                float end = Mathf.Min(elev + 2f, half);
                horizonVertices.Add(Dir(center + elev, 0f));
                horizonVertices.Add(Dir(center + end, 0f));
            }
        }

        // --- Mesh: one submesh per colour bucket ---
        List<Vector3> vertices = new List<Vector3>();
        // Bucket order must match the materials array below, because submesh b is drawn with
        // materials[b].
        List<Vector3>[] buckets = { minorVertices, majorVertices, meridianVertices, xAxisVertices, horizonVertices };
        int[][] indices = new int[buckets.Length][];
        for (int b = 0; b < buckets.Length; b++)
        {
            indices[b] = new int[buckets[b].Count];
            for (int i = 0; i < buckets[b].Count; i++)
            {
                // Lines topology reads indices in pairs, and each bucket already holds whole
                // start/end pairs, so indices simply number vertices in order.
                indices[b][i] = vertices.Count;
                vertices.Add(buckets[b][i]);
            }
        }

        Mesh mesh = new Mesh();
        mesh.name = "SkyboxRadialGrid";
        // 16-bit indices only reach 65535 vertices; past the 65000 threshold the mesh switches to
        // 32-bit.
        mesh.indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(vertices);
        mesh.subMeshCount = buckets.Length;
        for (int b = 0; b < buckets.Length; b++)
        {
            mesh.SetIndices(indices[b], MeshTopology.Lines, b);
        }
        mesh.RecalculateBounds();

        materials = new Material[]
        {
            BuildLineMaterial(minorColor),
            BuildLineMaterial(majorColor),
            BuildLineMaterial(zAxisColor),
            BuildLineMaterial(xAxisColor),
            BuildLineMaterial(horizonColor),
        };

        lineRoot = new GameObject("SkyboxRadialGrid");
        lineRoot.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = lineRoot.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // Follows the current flag, since the build may run after visibility was already set.
        lineRoot.SetActive(visible);
    }

    /// <summary>
    /// Direction for (azimuth, elevation): x = +X, y = up, z = +Z.
    /// </summary>
    private static Vector3 Dir(float azDeg, float elDeg)
    {
        float az = azDeg * Mathf.Deg2Rad;
        float el = elDeg * Mathf.Deg2Rad;
        float cosEl = Mathf.Cos(el);
        // Azimuth 0 points along +Z and 90 along +X; elevation ±90 gives straight down or up.
        return new Vector3(Mathf.Sin(az) * cosEl, Mathf.Sin(el), Mathf.Cos(az) * cosEl);
    }

    private static bool NearlyMultiple(float value, float step)
    {
        float remainder = Mathf.Repeat(value, step);
        // Tolerance of 0.01 on either side, because azimuths built by repeated float addition
        // drift slightly off exact multiples.
        return remainder < 0.01f || step - remainder < 0.01f;
    }

    private static Material BuildLineMaterial(Color color)
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        // Falls back to the built-in unlit color shader when the URP shader is not found; both
        // colour property names are set because they differ between the two.
        if (shader == null) { shader = Shader.Find("Unlit/Color"); }
        Material mat = new Material(shader);
        mat.name = "SkyboxRadialGridLine";
        if (mat.HasProperty("_BaseColor")) { mat.SetColor("_BaseColor", color); }
        if (mat.HasProperty("_Color")) { mat.SetColor("_Color", color); }
        mat.SetShaderPassEnabled("ShadowCaster", false);
        return mat;
    }
}
