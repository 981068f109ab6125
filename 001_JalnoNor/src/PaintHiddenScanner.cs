/*
 * Runs a frame-sliced visibility scan over the painted model once BeginScan starts the coroutine.
 * ScanRoutine collects the renderer/mesh entries and counts their triangles, refusing the scan
 * above triangleLimit. It sizes rays and surface offsets from the merged renderer bounds, then
 * hands each triangle's world-space corners to SeenSamples, which casts along directions from
 * HemisphereDirections. The public fields running, progress and cancelRequested are the state that
 * callers poll or set while the coroutine is suspended. Every exit path goes through Report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Finds polygons nothing outside the model can see. From several points across each polygon,
/// rays go out over the hemisphere it faces; a point is seen when any ray leaves the scene
/// without a hit. No point seen: Hidden. Some seen, some not: HiddenPartial. Runs as a
/// coroutine a slice of polygons a frame; Cancel stops it with an empty result.
/// </summary>
public class PaintHiddenScanner : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    [Tooltip("Points tested per polygon: the centre, then points toward each corner.")]
    public int samplesPerTriangle = 4;

    [Tooltip("Rays per point, spread over the hemisphere the polygon faces.")]
    public int raysPerSample = 16;

    [Tooltip("Models with more polygons than this are refused rather than scanned in part.")]
    public int triangleLimit = 200000;

    [Tooltip("Polygons tested between frames.")]
    public int trianglesPerFrame = 300;

    [Tooltip("How far off the surface a ray starts, as a fraction of the scene's size.")]
    public float surfaceOffsetFraction = 0.0005f;

    public int raycastMask = ~0;

    public bool running;
    public float progress;
    public bool cancelRequested;

    public event Action<List<PaintIssueTarget>, string> OnComplete;

    public void BeginScan()
    {
        // ScanRoutine sets running before its first yield, so a second call in the same frame is
        // already refused.
        if (running) return;
        StartCoroutine(ScanRoutine());
    }

    /// <summary>
    /// The flag is only read after a yield, so cancelling takes effect at the end of the current
    /// slice. A stale flag set while idle is cleared when the next scan starts.
    /// </summary>
    public void Cancel() { cancelRequested = true; }

    void OnDisable()
    {
        // Reports an empty result only if a scan was underway, so a listener waiting on OnComplete
        // still hears back.
        bool wasRunning = running;
        running = false;
        cancelRequested = false;
        if (wasRunning) Report(new List<PaintIssueTarget>(), "Paint Hidden: stopped.");
    }

    IEnumerator ScanRoutine()
    {
        running = true;
        cancelRequested = false;
        progress = 0f;
        List<PaintIssueTarget> results = new List<PaintIssueTarget>();
        List<PaintDiagnosisTargets.Entry> entries = PaintDiagnosisTargets.Collect(paintEngine, modelImporter);
        if (entries.Count == 0) { running = false; Report(results, "Paint Hidden: no model to scan."); yield break; }

        int total = 0;
        Bounds bounds = new Bounds();
        bool anyBounds = false;
        for (int e = 0; e < entries.Count; e++)
        {
            // Counts triangles in every triangle submesh, even meshes skipped later. For example,
            // an index count of 36 gives 12 triangles. Because skipped meshes are counted, done
            // can end below total.
            if (entries[e].mesh != null)
                for (int s = 0; s < entries[e].mesh.subMeshCount; s++)
                    if (entries[e].mesh.GetTopology(s) == MeshTopology.Triangles) total += (int)(entries[e].mesh.GetIndexCount(s) / 3);
            if (entries[e].renderer == null) continue;
            // Only renderers contribute bounds. With none, bounds stays zero-sized and the radius
            // falls back to 0.001.
            if (!anyBounds) { bounds = entries[e].renderer.bounds; anyBounds = true; } else bounds.Encapsulate(entries[e].renderer.bounds);
        }
        if (total > triangleLimit)
        {
            running = false;
            Report(results, "Paint Hidden: this model has " + total + " polygons, past the " + triangleLimit + " the scan will attempt.");
            yield break;
        }

        // Example: extents (1,2,2) give radius 3, rayLength 12 and offset 0.0015. Four radii
        // guarantees a ray starts outside the bounds from any point inside them.
        float radius = Mathf.Max(0.001f, bounds.extents.magnitude);
        float rayLength = radius * 4f;
        float offset = Mathf.Max(1e-5f, radius * surfaceOffsetFraction);
        Vector3[] hemi = HemisphereDirections(Mathf.Max(1, raysPerSample));
        int done = 0, hidden = 0, partial = 0, sinceYield = 0;

        foreach (PaintDiagnosisTargets.Entry entry in entries)
        {
            // Unreadable meshes cannot give up their vertices, so they are skipped but still
            // counted in total.
            if (entry.renderer == null || entry.mesh == null || !entry.mesh.isReadable) continue;
            Matrix4x4 toWorld = entry.renderer.transform.localToWorldMatrix;
            Vector3[] verts = entry.mesh.vertices;
            int vcount = verts.Length;
            // One target per renderer. It is kept only if at least one triangle was flagged.
            PaintIssueTarget target = new PaintIssueTarget(entry.renderer, entry.mesh, entry.mesh.subMeshCount);
            for (int s = 0; s < entry.mesh.subMeshCount; s++)
            {
                if (entry.mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                int[] tris = entry.mesh.GetTriangles(s);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    done++;
                    // Triangles with out-of-range indices advance done but are never tested or
                    // flagged.
                    if (a >= 0 && b >= 0 && c >= 0 && a < vcount && b < vcount && c < vcount)
                    {
                        int seen = SeenSamples(toWorld.MultiplyPoint3x4(verts[a]), toWorld.MultiplyPoint3x4(verts[b]),
                            toWorld.MultiplyPoint3x4(verts[c]), hemi, offset, rayLength, out int tested);
                        // A degenerate triangle returns tested 0 and seen 0, so it matches neither
                        // branch and is not flagged.
                        if (tested > 0 && seen == 0) { target.AddTriangle(PaintIssueKind.Hidden, s, a, b, c); hidden++; }
                        else if (seen < tested) { target.AddTriangle(PaintIssueKind.HiddenPartial, s, a, b, c); partial++; }
                    }
                    // With trianglesPerFrame at 300, the scan yields after every 300th triangle
                    // and refreshes progress and the status bar.
                    if (++sinceYield < Mathf.Max(1, trianglesPerFrame)) continue;
                    sinceYield = 0;
                    progress = (float)done / Mathf.Max(1, total);
                    if (statusBar != null) statusBar.SetStatus("Paint Hidden: checking polygon " + done + " of " + total + " (" + hidden + " hidden so far)...");
                    yield return null;
                    // A cancel throws away everything found so far and reports an empty list.
                    if (cancelRequested)
                    {
                        running = false;
                        Report(new List<PaintIssueTarget>(), "Paint Hidden: cancelled.");
                        yield break;
                    }
                }
            }
            if (target.Any()) results.Add(target);
        }

        progress = 1f;
        running = false;
        Report(results, hidden + partial == 0
            ? "Paint Hidden: every one of " + total + " polygons can be seen from outside."
            : "Paint Hidden: " + hidden + " of " + total + " polygons cannot be seen at all, " + partial + " only in part.");
    }

    // How many of the triangle's sample points see out; degenerate slivers test nothing.
    int SeenSamples(Vector3 a, Vector3 b, Vector3 c, Vector3[] hemi, float offset, float rayLength, out int tested)
    {
        tested = 0;
        Vector3 normal = Vector3.Cross(b - a, c - a);
        // A near-zero cross product means a sliver with no usable normal.
        if (normal.sqrMagnitude < 1e-16f) return 0;
        normal.Normalize();
        // Turns the +Y hemisphere so it faces along the triangle's normal.
        Quaternion toNormal = Quaternion.FromToRotation(Vector3.up, normal);
        Vector3 centre = (a + b + c) / 3f;
        int samples = Mathf.Max(1, samplesPerTriangle);
        int seen = 0;
        for (int k = 0; k < samples; k++)
        {
            // k=0 is the centre, and k=1,2,3 are a, b, c. From k=4 the corners repeat in the same
            // order.
            Vector3 corner = k == 0 ? centre : (k % 3 == 1 ? a : k % 3 == 2 ? b : c);
            // Pulling 30% toward the centre keeps the point off shared edges. The offset lifts it
            // off its own face.
            Vector3 origin = Vector3.Lerp(corner, centre, 0.3f) + normal * offset;
            tested++;
            for (int r = 0; r < hemi.Length; r++)
            {
                // Cast from outside back toward the point: mesh colliders are hit on their front
                // faces only, and the faces that hide a point face away from it.
                Vector3 dir = toNormal * hemi[r];
                // Each ray stops offset short of the origin, so it cannot strike the triangle
                // itself. The first miss marks the point seen and skips its remaining rays.
                if (!Physics.Raycast(origin + dir * rayLength, -dir, out RaycastHit hit, rayLength - offset, raycastMask, QueryTriggerInteraction.Ignore)) { seen++; break; }
            }
        }
        return seen;
    }

    // Evenly spread directions over the +Y hemisphere (a golden-angle spiral), the pole first.
    static Vector3[] HemisphereDirections(int count)
    {
        Vector3[] dirs = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            // y runs from just under 1 down to just above 0.05. For 16 rays it goes from about
            // 0.970 to about 0.080, so no ray grazes the surface.
            float y = 1f - (i + 0.5f) / count * 0.95f;
            float r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
            float phi = i * 2.39996323f;
            dirs[i] = new Vector3(Mathf.Cos(phi) * r, y, Mathf.Sin(phi) * r);
        }
        return dirs;
    }

    void Report(List<PaintIssueTarget> results, string message)
    {
        // A subscribed listener takes the result. The status bar shows the message only when
        // nobody listens.
        if (OnComplete != null) OnComplete(results, message);
        else if (statusBar != null) statusBar.SetStatus(message);
    }
}
