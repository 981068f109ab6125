/*
 * Draws a world-space debug wireframe around the orbit camera's target and prints a small readout
 * of its numbers. The wireframe has a box around only the geometry currently shown, an optional
 * grey box around every child renderer, and a three-axis crosshair at the visible box's center.
 * While showBox is set, each Update builds the five LineRenderers under a separate root if they
 * don't exist yet. It then recomputes both bounds, the visible one through
 * VisibleModelBounds.TryCompute, and rewrites every line's points, width and color. OnGUI prints
 * the readout text that the last refresh left, and DumpRenderers is a separate, on-demand log of
 * every renderer under the target.
 */
using System.Text;
using UnityEngine;

/// <summary>
/// "Visible Model Bounds" debug box, plus a center-of-bounds crosshair so you can see
/// whether the model actually sits at world origin. A grey box shows the union of all
/// geometry, hidden submeshes included.
/// </summary>
public class VisibleBoundsDebugOverlay : MonoBehaviour
{
    /// <summary>
    /// Supplies the target transform and the submesh visibility controller; Awake falls back to one
    /// on the same GameObject, and every bounds query returns false while it or its target is null.
    /// </summary>
    [Tooltip("Brush Settings -> Visual Details -> 'Model Bounds Box' toggles this.")]
    public OrbitCamera orbitCamera;
    /// <summary>
    /// Read every Update: while false the line root is deactivated and the readout is cleared, so
    /// OnGUI draws nothing.
    /// </summary>
    public bool showBox;
    public bool showReadout = true;
    public Color boxColor = new Color(0f, 1f, 0.35f, 1f);
    public Color centerColor = new Color(1f, 0.25f, 0.1f, 1f);
    /// <summary>
    /// Only gates drawing the grey box; its bounds are still computed because they serve as the
    /// width reference when no visible bounds exist.
    /// </summary>
    public bool showAllGeometryBox = true;
    public Color allGeometryColor = new Color(0.7f, 0.7f, 0.7f, 1f);
    /// <summary>
    /// Line width as a fraction of the reference box's extents magnitude: a magnitude of 2 gives 2
    /// × 0.004 = 0.008 world units, with a floor of 0.0005.
    /// </summary>
    public float widthFraction = 0.004f;
    /// <summary>
    /// Half-length of each crosshair arm relative to the visible extents magnitude: a magnitude of
    /// 2 gives arms reaching 0.3 units either side of the center.
    /// </summary>
    public float centerCrossFraction = 0.15f;

    /// <summary>
    /// Being non-null is what marks the lines as built, so EnsureLines skips creation; any
    /// LineRenderer field left null is then silently not drawn, because SetBox and SetSegment
    /// return early on null.
    /// </summary>
    public GameObject linesRoot;
    public LineRenderer visibleBoxLine;
    public LineRenderer allBoxLine;
    public LineRenderer centerLineX;
    public LineRenderer centerLineY;
    public LineRenderer centerLineZ;

    /// <summary>
    /// Rebuilt by RefreshLines on every frame the box is shown and emptied when it is hidden.
    /// </summary>
    private string readout = "";

    public void Awake()
    {
        if (orbitCamera == null)
        {
            orbitCamera = GetComponent<OrbitCamera>();
        }
    }

    public void Update()
    {
        if (!showBox)
        {
            if (linesRoot != null)
            {
                linesRoot.SetActive(false);
            }
            readout = "";
            return;
        }
        // Must run before linesRoot is touched, since linesRoot stays null until the first frame
        // the box is shown.
        EnsureLines();
        linesRoot.SetActive(true);
        RefreshLines();
    }

    public void OnDisable()
    {
        // Update stops running once the component is disabled, so the lines would otherwise stay
        // frozen on screen.
        if (linesRoot != null) linesRoot.SetActive(false);
    }

    public void OnDestroy()
    {
        // The root is created unparented at the scene root, so it would outlive this component
        // unless destroyed here.
        if (linesRoot != null) Destroy(linesRoot);
    }

    public void OnGUI()
    {
        if (!showBox || !showReadout || string.IsNullOrEmpty(readout)) return;
        GUI.color = Color.white;
        // A 420×90 label anchored 430 pixels from the right edge, leaving a 10-pixel margin, and 8
        // pixels from the top.
        GUI.Label(new Rect(Screen.width - 430f, 8f, 420f, 90f), readout);
    }

    /// <summary>
    /// One line per renderer under the orbit target: its hierarchy path, type, enabled/active state,
    /// mesh name, submesh and vertex counts, whether the mesh has triangles, and its world bounds.
    /// </summary>
    public void DumpRenderers()
    {
        if (orbitCamera == null || orbitCamera.target == null)
        {
            Debug.Log("[VisibleBounds] no target");
            return;
        }

        // Passing true includes renderers on inactive objects, unlike both bounds methods, so the
        // dump also lists renderers that neither box counts.
        Renderer[] rs = orbitCamera.target.GetComponentsInChildren<Renderer>(true);
        Debug.Log("[VisibleBounds] target=" + orbitCamera.target.name + " pos=" +
                  orbitCamera.target.position.ToString("F3") + " renderers=" + rs.Length);
        for (int i = 0; i < rs.Length; i++)
        {
            Renderer r = rs[i];
            if (r == null) continue;
            Mesh m = null;
            // Skinned renderers carry their own mesh; other renderers are looked up through a
            // MeshFilter, and any other kind reports mesh=null.
            SkinnedMeshRenderer s = r as SkinnedMeshRenderer;
            if (s != null) m = s.sharedMesh;
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) m = mf.sharedMesh;
            }
            // The tris flag comes from the same MeshBakeRasterizer.MeshHasTriangles check that
            // TryCompute uses to skip a mesh.
            string meshInfo = m == null ? "mesh=null" :
                "mesh=" + m.name + " sub=" + m.subMeshCount + " verts=" + m.vertexCount +
                " tris=" + (MeshBakeRasterizer.MeshHasTriangles(m) ? "yes" : "NO");
            Debug.Log("[VisibleBounds]  #" + i + " " + Path(r.transform) +
                      "  type=" + r.GetType().Name + "  enabled=" + r.enabled +
                      "  active=" + r.gameObject.activeInHierarchy + "  " + meshInfo +
                      "  bounds c=" + r.bounds.center.ToString("F3") + " s=" + r.bounds.size.ToString("F3"));
        }
    }

    /// <summary>
    /// Walks up the parents and prepends each name, so "Body" under "Model" under "Root" gives
    /// "Root/Model/Body".
    /// </summary>
    public static string Path(Transform t)
    {
        StringBuilder sb = new StringBuilder(t.name);
        Transform p = t.parent;
        while (p != null)
        {
            sb.Insert(0, p.name + "/");
            p = p.parent;
        }
        return sb.ToString();
    }

    /// <summary>Visible-only bounds (honors SubmeshVisibilityController hides). False if no target.</summary>
    public bool TryGetVisibleBounds(out Bounds bounds)
    {
        bounds = new Bounds();
        if (orbitCamera == null || orbitCamera.target == null) return false;
        // submeshVisibility may be null, in which case TryCompute keeps every submesh.
        return VisibleModelBounds.TryCompute(orbitCamera.target, orbitCamera.submeshVisibility, out bounds);
    }

    /// <summary>Union of every child Renderer's bounds, hidden geometry included.</summary>
    public bool TryGetAllGeometryBounds(out Bounds bounds)
    {
        bounds = new Bounds();
        if (orbitCamera == null || orbitCamera.target == null) return false;
        bool any = false;
        // Without includeInactive, renderers on inactive objects are left out, but disabled
        // renderers and hidden submeshes on active objects still count.
        Renderer[] rs = orbitCamera.target.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null) continue;
            // The first renderer seeds the box; encapsulating into the default Bounds would drag
            // the box to include the world origin.
            if (!any)
            {
                bounds = rs[i].bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(rs[i].bounds);
            }
        }
        return any;
    }

    //------------------- lines -------------------

    private void RefreshLines()
    {
        bool hasVisible = TryGetVisibleBounds(out Bounds visible);
        bool hasAll = TryGetAllGeometryBounds(out Bounds all);
        // Width reference falls back from visible to all-geometry to 1: with no visible bounds and
        // all-geometry extents (1, 2, 2), the magnitude is 3 and the width is 3 × 0.004 = 0.012.
        float reference = hasVisible ? visible.extents.magnitude : (hasAll ? all.extents.magnitude : 1f);
        float width = Mathf.Max(reference * widthFraction, 0.0005f);

        SetBox(visibleBoxLine, hasVisible, visible, boxColor, width);
        // Drawn at 70% width so the two boxes stay distinguishable where their edges coincide.
        SetBox(allBoxLine, hasAll && showAllGeometryBox, all, allGeometryColor, width * 0.7f);

        if (hasVisible)
        {
            // The floor keeps the arms from collapsing when the visible bounds come from a single
            // point and have zero size.
            float cross = Mathf.Max(visible.extents.magnitude * centerCrossFraction, 0.0001f);
            SetSegment(centerLineX, true, visible.center - Vector3.right * cross, visible.center + Vector3.right * cross, centerColor, width * 1.5f);
            SetSegment(centerLineY, true, visible.center - Vector3.up * cross, visible.center + Vector3.up * cross, centerColor, width * 1.5f);
            SetSegment(centerLineZ, true, visible.center - Vector3.forward * cross, visible.center + Vector3.forward * cross, centerColor, width * 1.5f);
        }
        else
        {
            // Disabled segments ignore their positions, so zeros are only placeholders.
            SetSegment(centerLineX, false, Vector3.zero, Vector3.zero, centerColor, width);
            SetSegment(centerLineY, false, Vector3.zero, Vector3.zero, centerColor, width);
            SetSegment(centerLineZ, false, Vector3.zero, Vector3.zero, centerColor, width);
        }

        // F3 formats each vector component with three decimals.
        readout = "VISIBLE BOUNDS\n" +
                  (hasVisible ? "visible  c=" + visible.center.ToString("F3") + "  s=" + visible.size.ToString("F3") : "visible  NONE (F would reset the view)") + "\n" +
                  (hasAll ? "all geo  c=" + all.center.ToString("F3") + "  s=" + all.size.ToString("F3") : "all geo  none");
    }

    private void EnsureLines()
    {
        if (linesRoot != null) return;

        // Built at runtime; HideFlags.DontSave keeps these out of the saved scene.
        linesRoot = new GameObject("VisibleBoundsDebugLines");
        linesRoot.hideFlags = HideFlags.DontSave;

        // SetBox overwrites positionCount on every refresh, so these counts only size the lines
        // until the first update.
        visibleBoxLine = MakeLine("VisibleBox", 16);
        allBoxLine = MakeLine("AllGeometryBox", 16);
        centerLineX = MakeLine("CenterX", 2);
        centerLineY = MakeLine("CenterY", 2);
        centerLineZ = MakeLine("CenterZ", 2);
    }

    private LineRenderer MakeLine(string name, int points)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(linesRoot.transform, false);
        LineRenderer lr = go.AddComponent<LineRenderer>();
        // World-space points let SetBox write bounds corners directly, independent of the root's
        // transform.
        lr.useWorldSpace = true;
        lr.positionCount = points;
        lr.numCapVertices = 0;
        lr.numCornerVertices = 0;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        // View alignment turns each ribbon toward the camera, so lines keep their width from any
        // orbit angle.
        lr.alignment = LineAlignment.View;
        lr.textureMode = LineTextureMode.Stretch;

        // Unlit so the lines don't depend on scene lighting; URP first, built-in shaders as fallback.
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        // If the first shader is not found, the next name is tried.
        if (sh == null) sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("Unlit/Color");
        Material mat = new Material(sh);
        // HideAndDontSave keeps the per-line material out of the hierarchy and out of saved
        // scenes.
        mat.hideFlags = HideFlags.HideAndDontSave;
        lr.material = mat;
        return lr;
    }

    private void SetBox(LineRenderer lr, bool on, Bounds b, Color color, float width)
    {
        if (lr == null) return;
        lr.enabled = on;
        if (!on) return;
        Vector3 c = b.center;
        Vector3 e = b.extents;
        Vector3 p0 = c + new Vector3(-e.x, -e.y, -e.z);
        Vector3 p1 = c + new Vector3(e.x, -e.y, -e.z);
        Vector3 p2 = c + new Vector3(-e.x, e.y, -e.z);
        Vector3 p3 = c + new Vector3(e.x, e.y, -e.z);
        Vector3 p4 = c + new Vector3(-e.x, -e.y, e.z);
        Vector3 p5 = c + new Vector3(e.x, -e.y, e.z);
        Vector3 p6 = c + new Vector3(-e.x, e.y, e.z);
        Vector3 p7 = c + new Vector3(e.x, e.y, e.z);
        // One polyline covers all 12 edges. It traces the −z face, crosses to the +z face and
        // traces that, then walks the three remaining depth edges, retracing some face edges
        // between them because a LineRenderer cannot jump without drawing.
        Vector3[] pts = new[] { p0, p1, p3, p2, p0, p4, p5, p7, p6, p4, p5, p1, p3, p7, p6, p2 };
        lr.positionCount = pts.Length;
        lr.SetPositions(pts);
        ApplyStyle(lr, color, width);
    }

    private void SetSegment(LineRenderer lr, bool on, Vector3 a, Vector3 b, Color color, float width)
    {
        if (lr == null) return;
        lr.enabled = on;
        if (!on) return;
        // Reset each call because positionCount is writable state on the shared LineRenderer.
        lr.positionCount = 2;
        lr.SetPosition(0, a);
        lr.SetPosition(1, b);
        ApplyStyle(lr, color, width);
    }

    private void ApplyStyle(LineRenderer lr, Color color, float width)
    {
        // Both ends get the same width and color, so every line is uniform along its length.
        lr.startWidth = width;
        lr.endWidth = width;
        lr.startColor = color;
        lr.endColor = color;
        if (lr.material != null)
        {
            lr.material.color = color;
            // URP's Unlit shader reads its tint from _BaseColor rather than the _Color property
            // that material.color writes, so both are set.
            if (lr.material.HasProperty("_BaseColor")) lr.material.SetColor("_BaseColor", color);
        }
    }

}

/// <summary>
/// Visible-only model bounds: submeshes hidden via SubmeshVisibilityController are skipped so the box
/// follows what's actually on screen, not the original geometry extents.
/// </summary>
public static class VisibleModelBounds
{
    /// <summary>
    /// Returns false when root is null or nothing contributed. Skinned renderers add their
    /// Renderer.bounds. Other meshes add the world position of every vertex that a triangle
    /// references in a kept triangle-topology submesh.
    /// </summary>
    public static bool TryCompute(Transform root, SubmeshVisibilityController visibility, out Bounds bounds)
    {
        bounds = new Bounds();
        if (root == null) return false;

        bool any = false;
        Renderer[] rs = root.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < rs.Length; i++)
        {
            Renderer r = rs[i];
            // Disabled renderers and renderers on inactive objects never contribute.
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;

            SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
            if (skinned != null)
            {
                // Skinned verts move with the bone palette; static mesh.vertices would draw a tiny
                // rest-pose box and over-zoom. Renderer.bounds usually already covers the result.
                Encapsulate(ref bounds, ref any, r.bounds);
                continue;
            }

            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh sharedMesh = mf != null ? mf.sharedMesh : null;
            // Meshes without a MeshFilter or without CPU-readable vertex data are skipped
            // entirely.
            if (sharedMesh == null || !sharedMesh.isReadable) continue;

            if (!MeshBakeRasterizer.MeshHasTriangles(sharedMesh)) continue;

            Vector3[] verts = sharedMesh.vertices;
            if (verts == null || verts.Length == 0) continue;

            Transform t = r.transform;
            int subCount = sharedMesh.subMeshCount;
            for (int sm = 0; sm < subCount; sm++)
            {
                // The hidden check only applies when the mesh has more than one submesh, so a
                // single-submesh renderer is always included.
                if (subCount > 1 && visibility != null && visibility.IsRendererSubmeshHidden(r.gameObject, sm)) continue;
                // Only triangle-topology submeshes are counted; lines, points and other topologies
                // are skipped.
                if (sharedMesh.GetTopology(sm) != MeshTopology.Triangles) continue;

                int[] tris = sharedMesh.GetTriangles(sm);
                if (tris == null || tris.Length == 0) continue;
                for (int j = 0; j < tris.Length; j++)
                {
                    int v = tris[j];
                    // Out-of-range indices are skipped instead of throwing.
                    if (v < 0 || v >= verts.Length) continue;
                    // Only vertices used by kept triangles count, so vertices used solely by
                    // hidden submeshes never widen the box; TransformPoint puts them in world
                    // space, matching Renderer.bounds.
                    Encapsulate(ref bounds, ref any, t.TransformPoint(verts[v]));
                }
            }
        }
        return any;
    }

    private static void Encapsulate(ref Bounds bounds, ref bool any, Bounds add)
    {
        // The first contribution replaces the default Bounds so the world origin isn't pulled in.
        if (!any)
        {
            bounds = add;
            any = true;
            return;
        }
        bounds.Encapsulate(add);
    }

    private static void Encapsulate(ref Bounds bounds, ref bool any, Vector3 point)
    {
        if (!any)
        {
            // A zero-size box at the point, which later points grow.
            bounds = new Bounds(point, Vector3.zero);
            any = true;
            return;
        }
        bounds.Encapsulate(point);
    }
}
