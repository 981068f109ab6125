using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Finds painted polygons that NO LIGHT IN THE SCENE REACHES.
//
// Shadows are tested with shadowSamples cone-jittered rays rather than one.
// A polygon is reported unlit only if it has no line of sight to ANY light.
public class PaintUnlitScanner : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    /// <summary>
    /// Values below 1 are raised to 1 in Blocked, so 0 or a negative behaves like 1, a single ray
    /// with no cone.
    /// </summary>
    public int   shadowSamples     = 5;       // 1 = a single hard ray; 5 = a small cone
    public float shadowSoftnessDegrees = 2f;
    /// <summary>
    /// Counted over every triangle-topology submesh of every entry before any ray is cast. A model
    /// above it is refused outright, not scanned partially.
    /// </summary>
    public int   triangleLimit     = 200000;
    /// <summary>
    /// Values below 1 are treated as 1. At 800, a 200000-polygon model yields 250 times, and
    /// progress and cancel are checked at each yield.
    /// </summary>
    public int   trianglesPerFrame = 800;
    /// <summary>
    /// The offset is at least 1e-5, however small the scene. Example: a radius of 10 and 0.0002
    /// give an offset of 0.002.
    /// </summary>
    public float surfaceOffsetFraction = 0.0002f;  // how far off the surface the test starts, as a fraction of scene size
    /// <summary>
    /// This is a cosine: 0.05 is a light about 87 degrees off the normal. The comparison is &lt;=,
    /// so a light exactly at this value does not count.
    /// </summary>
    public float grazingCos        = 0.05f;        // polygons lit by less than this are treated as unlit anyway
    public int   raycastMask       = ~0;

    public bool running;
    public float progress;
    public bool cancelRequested;

    public event Action<List<PaintIssueTarget>, string> OnComplete;

    public void BeginScan()
    {
        // A second coroutine would share running, progress and cancelRequested with the first.
        if (running)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Paint Unlit is already running.");
            }
            return;
        }
        StartCoroutine(ScanRoutine());
    }

    public void Cancel() { cancelRequested = true; }

    // A scan killed by deactivation must still deliver something, or the modal
    // that started it is left with nothing to close it.
    void OnDisable()
    {
        // Captured before running is cleared, so that only a scan actually in flight reports
        // "stopped".
        bool wasRunning = running;
        running = false;
        // Cleared so that a cancel left over from before deactivation cannot stop the next scan at
        // its first yield.
        cancelRequested = false;
        if (wasRunning)
        {
            Report(new List<PaintIssueTarget>(), "Paint Unlit: stopped.");
        }
    }

    IEnumerator ScanRoutine()
    {
        running = true;
        // A Cancel() made while idle is discarded here rather than ending this scan.
        cancelRequested = false;
        progress = 0f;

        var results = new List<PaintIssueTarget>();
        var entries = PaintDiagnosisTargets.Collect(paintEngine, modelImporter);
        if (entries.Count == 0)
        {
            // running is cleared before each Report so that a handler that calls BeginScan again
            // is not refused.
            running = false;
            Report(results, "Paint Unlit: no model to scan.");
            yield break;
        }

        var lights = CollectLights();
        if (lights.Length == 0)
        {
            // With no light at all, EVERY polygon is unlit, which would tell the
            // user their whole model is wrong.
            running = false;
            Report(results, "Paint Unlit: there are no lights in the scene, so every polygon is unlit by definition. Nothing painted.");
            yield break;
        }

        int totalTris = 0;
        for (int e = 0; e < entries.Count; e++)
        {
            totalTris += CountTriangles(entries[e].mesh);
        }
        if (totalTris > triangleLimit)
        {
            running = false;
            Report(results, "Paint Unlit: this model has " + totalTris + " polygons, past the " + triangleLimit + " the scan will attempt.");
            yield break;
        }

        var bounds  = WorldBounds(entries);
        // The radius is half the diagonal of the combined renderer bounds, floored at 0.001 so
        // that an empty or point-sized scene still gives a non-zero ray length and offset.
        float radius = Mathf.Max(0.001f, bounds.extents.magnitude);
        // Twice the diagonal. A directional-light ray from anywhere inside the bounds therefore
        // leaves the scene before it ends.
        float rayLength = radius * 4f;
        float offset = Mathf.Max(1e-5f, radius * surfaceOffsetFraction);

        // Used only for the closing note. Lights that are off still go to IsUnlit, which skips
        // disabled ones, so a scene with every light disabled reports everything unlit.
        int litLights = 0;
        for (int i = 0; i < lights.Length; i++)
        {
            if (lights[i].intensity > 0.0001f && lights[i].enabled)
            {
                litLights++;
            }
        }

        int done = 0;
        int unlitCount = 0;
        int sinceYield = 0;

        for (int e = 0; e < entries.Count; e++)
        {
            var rend = entries[e].renderer;
            var mesh = entries[e].mesh;
            // The entry is skipped without counting its triangles in done, so progress can end
            // short of totalTris before the final 1.
            if (rend == null || mesh == null)
            {
                continue;
            }
            // Triangles are tested in WORLD space, because the light directions
            // are.
            var toWorld = rend.transform.localToWorldMatrix;
            // Copied once per mesh. Reading mesh.vertices inside the triangle loop would allocate
            // a fresh array per triangle.
            var verts = mesh.vertices;
            int vcount = verts.Length;
            int subCount = mesh.subMeshCount;

            var target = new PaintIssueTarget(rend, mesh, subCount);
            for (int s = 0; s < subCount; s++)
            {
                if (mesh.GetTopology(s) != MeshTopology.Triangles)
                {
                    continue;
                }
                int[] tris = mesh.GetTriangles(s);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    done++;
                    sinceYield++;
                    // Indices outside the vertex array are skipped but still counted in done, so
                    // that progress stays in step with totalTris.
                    if (a >= 0 && b >= 0 && c >= 0 && a < vcount && b < vcount && c < vcount)
                    {
                        var pa = toWorld.MultiplyPoint3x4(verts[a]);
                        var pb = toWorld.MultiplyPoint3x4(verts[b]);
                        var pc = toWorld.MultiplyPoint3x4(verts[c]);
                        if (IsUnlit(pa, pb, pc, lights, offset, rayLength))
                        {
                            target.AddTriangle(PaintIssueKind.Unlit, s, a, b, c);
                            unlitCount++;
                        }
                    }

                    // The yield sits inside the innermost loop so that a single large submesh
                    // cannot stall the frame.
                    if (sinceYield >= Mathf.Max(1, trianglesPerFrame))
                    {
                        sinceYield = 0;
                        progress = totalTris > 0 ? (float)done / totalTris : 1f;
                        if (statusBar != null)
                        {
                            statusBar.SetStatus("Paint Unlit: checking polygon " + done + " of " + totalTris + " (" + unlitCount + " unlit so far)...");
                        }
                        yield return null;
                        // Checked only right after a yield, so a cancel takes effect within at
                        // most trianglesPerFrame triangles.
                        if (cancelRequested)
                        {
                            running = false;
                            // Partial results are discarded. A cancelled scan reports an empty
                            // list, never a half-scanned model.
                            Report(new List<PaintIssueTarget>(), "Paint Unlit: cancelled.");
                            yield break;
                        }
                    }
                }
            }
            // Meshes with nothing unlit are left out of the results.
            if (target.Any())
            {
                results.Add(target);
            }
        }

        progress = 1f;
        running = false;

        string litNote = litLights == 0
            ? "  NOTE: every light in the scene is off or at zero intensity, so this is where the light WOULD NOT reach if you turned it up."
            : "";
        string message = unlitCount > 0
            ? "Paint Unlit: " + unlitCount + " of " + totalTris + " polygons are reached by no light." + litNote
            : "Paint Unlit: every polygon is reached by at least one light." + litNote;
        Report(results, message);
    }

    void Report(List<PaintIssueTarget> results, string message)
    {
        if (OnComplete != null)
        {
            OnComplete(results, message);
        }
    }

    // True if no light has any line of sight to this triangle.
    //
    // The test starts from the triangle's centre, nudged off the surface along
    // its normal. A light counts only if the triangle faces it by more than
    // grazingCos and at least one shadow ray reaches it.
    public bool IsUnlit(Vector3 a, Vector3 b, Vector3 c, Light[] lights, float offset, float rayLength)
    {
        var normal = Vector3.Cross(b - a, c - a);
        // The cross product is twice the triangle's area, so this threshold is an area of roughly
        // 5e-9 in world units squared.
        if (normal.sqrMagnitude < 1e-16f)
        {
            return false;   // a degenerate sliver is not reported
        }
        normal.Normalize();
        var centre = (a + b + c) / 3f;
        // Rays start just above the surface so that they do not hit the triangle they are cast
        // from.
        var origin = centre + normal * offset;

        for (int i = 0; i < lights.Length; i++)
        {
            var light = lights[i];
            if (light == null || !light.enabled || !light.gameObject.activeInHierarchy)
            {
                continue;
            }

            Vector3 toLight;
            float maxDist;
            if (light.type == LightType.Directional)
            {
                // A directional light has no position: its rays are parallel and
                // infinite, and what matters is only that the triangle FACES it.
                toLight = -light.transform.forward;
                maxDist = rayLength;
            }
            else
            {
                var delta = light.transform.position - origin;
                float dist = delta.magnitude;
                if (dist < 1e-5f)
                {
                    return false;   // the light is ON the polygon, which lights it
                }
                // Distance is measured from the nudged origin, not from the centre, to the light's
                // range.
                if (dist > light.range)
                {
                    continue;       // out of reach regardless of what is in the way
                }
                toLight = delta / dist;
                maxDist = dist;

                // A spotlight reaches nothing outside its cone.
                if (light.type == LightType.Spot)
                {
                    float cosHalf = Mathf.Cos(light.spotAngle * 0.5f * Mathf.Deg2Rad);
                    // The angle is measured from the light's forward axis to the direction from
                    // the light to the polygon. Example: a spotAngle of 60 gives cosHalf of about
                    // 0.866.
                    if (Vector3.Dot(light.transform.forward, -toLight) < cosHalf)
                    {
                        continue;
                    }
                }
            }

            // Applied after the range and cone tests. Back-facing polygons and polygons at a
            // grazing angle are unlit by this light without casting any ray.
            if (Vector3.Dot(normal, toLight) <= grazingCos)
            {
                continue;
            }
            if (!Blocked(origin, toLight, maxDist))
            {
                return false;     // a light reaches it; the polygon is lit
            }
        }
        // No light reached it.
        return true;
    }

    bool Blocked(Vector3 origin, Vector3 toLight, float distance)
    {
        int samples = Mathf.Max(1, shadowSamples);
        var dirs = ConeDirections(toLight, samples, shadowSoftnessDegrees);
        for (int i = 0; i < dirs.Length; i++)
        {
            RaycastHit hit;
            // Each ray starts a further 1e-4 along its own direction but keeps the full distance,
            // so it ends up to 1e-4 past the light. The light's own collider, if it has one, can
            // block the ray.
            if (!Physics.Raycast(origin + dirs[i] * 1e-4f, dirs[i], out hit, distance, raycastMask, QueryTriggerInteraction.Ignore))
            {
                // A single ray that reaches the light decides it: if ANY sample
                // reaches, the polygon is lit from at least that direction.
                return false;
            }
        }
        return true;
    }

    // axis itself first, then (count-1) rays spread evenly around its perimeter
    // at the given half-angle. count == 1 is a single hard ray.
    static Vector3[] ConeDirections(Vector3 axis, int count, float halfAngleDeg)
    {
        var dirs = new Vector3[count];
        dirs[0] = axis;
        if (count == 1)
        {
            return dirs;
        }

        // Build an orthonormal basis around the axis, then rotate the axis
        // toward each perimeter direction by halfAngleDeg.
        var up   = Mathf.Abs(axis.y) > 0.99f ? Vector3.right : Vector3.up;
        var side = Vector3.Normalize(Vector3.Cross(axis, up));
        var along = Vector3.Cross(axis, side);

        // The tangent sets the radial length, so each perimeter ray sits halfAngleDeg from the
        // axis. Example: 2 degrees gives about 0.035. Negative angles collapse onto the axis.
        float tan = Mathf.Tan(Mathf.Max(0f, halfAngleDeg) * Mathf.Deg2Rad);
        for (int i = 1; i < count; i++)
        {
            // With count 5, the four perimeter rays lie at 0, 90, 180 and 270 degrees.
            float angle = (i - 1) * (Mathf.PI * 2f / (count - 1));
            var radial = (side * Mathf.Cos(angle) + along * Mathf.Sin(angle)) * tan;
            dirs[i] = Vector3.Normalize(axis + radial);
        }
        return dirs;
    }

    // Every light on an active GameObject.
    public static Light[] CollectLights()
    {
        var all = UnityEngine.Object.FindObjectsOfType<Light>();
        var list = new List<Light>();
        for (int i = 0; i < all.Length; i++)
        {
            // Lights whose component is disabled are kept here. IsUnlit skips them, and the
            // closing note counts them.
            if (all[i] != null && all[i].gameObject.activeInHierarchy)
            {
                list.Add(all[i]);
            }
        }
        return list.ToArray();
    }

    static int CountTriangles(Mesh mesh)
    {
        if (mesh == null)
        {
            return 0;
        }
        int n = 0;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            if (mesh.GetTopology(s) == MeshTopology.Triangles)
            {
                // GetIndexCount returns an unsigned count. Dividing by 3 drops any incomplete
                // trailing triangle, as the scan loop's i + 2 bound does.
                n += (int)(mesh.GetIndexCount(s) / 3);
            }
        }
        return n;
    }

    static Bounds WorldBounds(List<PaintDiagnosisTargets.Entry> entries)
    {
        bool any = false;
        // If no renderer is present this stays a zero-size box at the origin, and the radius floor
        // in ScanRoutine covers that case.
        var b = new Bounds(Vector3.zero, Vector3.zero);
        for (int i = 0; i < entries.Count; i++)
        {
            var r = entries[i].renderer;
            if (r == null)
            {
                continue;
            }
            if (!any)
            {
                b = r.bounds;
                any = true;
            }
            else
            {
                b.Encapsulate(r.bounds);
            }
        }
        return b;
    }
}
