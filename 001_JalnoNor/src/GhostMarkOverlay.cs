using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Overlay for the mesh-ghoster tool's preview. Each contributor's marked
// triangles are drawn as a faint, transparent, double-sided tint over the
// visible mesh. The user sees what is marked before ghosting is applied.
//
// The loaded mesh is never changed during preview. The tint lives on separate
// child objects, so the preview is non-destructive.
public class GhostMarkOverlay : MonoBehaviour {
    public Color tintColor = new Color(0.18039216f, 0.9019608f, 0.7882353f, 0.38f);
    // Offset along vertex normals, as a fraction of the mesh bounds' extent.
    // Keeps the tint from z-fighting with the surface.
    public float normalOffsetFraction = 0.002f;

    public MeshGhoster ghoster;
    bool toolActive;
    bool needsRebuild;
    readonly List<GameObject> overlayObjects = new List<GameObject>();
    Material tintMaterial;

    // Temporarily hides the overlay, e.g. while a capture is taken.
    public bool captureHidden;

    public void Initialize(MeshGhoster meshGhoster) {
        ghoster = meshGhoster;
        if (ghoster != null) ghoster.OnMarkedChanged += HandleMarkedChanged;
    }

    void OnDestroy() {
        if (ghoster != null) ghoster.OnMarkedChanged -= HandleMarkedChanged;
        ClearOverlays();
        if (tintMaterial != null) Destroy(tintMaterial);
    }

    public void SetToolActive(bool on) {
        toolActive = on;
        // Marks made while the tool was off did not trigger a rebuild, so one is forced when the
        // tool turns on.
        if (on) needsRebuild = true; // catch anything marked while the tool was off
        ApplyVisibility();
    }

    public void SetCaptureHidden(bool hidden) {
        captureHidden = hidden;
        ApplyVisibility();
    }

    void HandleMarkedChanged() { needsRebuild = true; } // coalesce - rebuild once per frame

    void Update() {
        if (!needsRebuild) return;
        needsRebuild = false;
        Rebuild();
    }

    void Rebuild() {
        ClearOverlays();
        // With no ghoster the overlays are already cleared. Visibility is still applied so state
        // stays consistent.
        if (ghoster == null) { ApplyVisibility(); return; }
        // Once ghosting is applied, no tint overlay is built.
        if (!ghoster.IsApplied) {
            // Only enabled renderers with a source mesh get a tint. Skipped entries build nothing
            // and leave no overlay object.
            foreach (var mg in ghoster.GetMarkedGeometry()) {
                if (mg.renderer == null || mg.sourceMesh == null || !mg.renderer.enabled) continue;
                BuildOverlayFor(mg);
            }
        }
        ApplyVisibility();
    }

    void BuildOverlayFor(MeshGhoster.MarkedGeometry mg) {
        Mesh tintMesh = BuildTintMesh(mg.sourceMesh, mg.triangleVertexIndices);
        if (tintMesh == null) return;
        var go = new GameObject("GhostMarkOverlay");
        go.AddComponent<GhostOverlayMarker>();
        // Parented so the tint follows the model's transform.
        go.transform.SetParent(mg.renderer.transform, false);
        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = tintMesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetTintMaterial();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        overlayObjects.Add(go);
    }

    // Duplicates only the marked triangles over the source mesh's full vertex
    // set, nudged outward along the normals.
    Mesh BuildTintMesh(Mesh source, List<int> triangleVertexIndices) {
        // Fewer than three indices cannot form a triangle, so no overlay is built for this
        // contributor.
        if (triangleVertexIndices == null || triangleVertexIndices.Count < 3) return null;
        Vector3[] baseVertices = source.vertices;
        if (baseVertices.Length == 0) return null;
        Vector3[] normals = source.normals;
        // Normals are used only when there is exactly one per vertex. Otherwise the tint sits on
        // the surface with no offset.
        bool hasNormals = normals != null && normals.Length == baseVertices.Length;
        // The offset scales with model size. For example, bounds extents of magnitude 5 give 5 *
        // 0.002 = 0.01 units.
        float offsetWorld = source.bounds.extents.magnitude * normalOffsetFraction;

        // The full vertex array is kept so the marked triangle indices stay valid without
        // remapping.
        var tintVertices = new Vector3[baseVertices.Length];
        for (int i = 0; i < baseVertices.Length; i++) {
            tintVertices[i] = hasNormals
                ? baseVertices[i] + normals[i] * offsetWorld
                : baseVertices[i]; // no normals available - still usable, just may z-fight at grazing angles
        }

        var mesh = new Mesh();
        mesh.name = "GhostMarkTint";
        // Past 65535 vertices a 16-bit index can't address every vertex, so 32-bit indices are
        // needed.
        if (tintVertices.Length > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = tintVertices;
        // Vertices must be assigned before the triangles, because SetTriangles checks indices
        // against the current vertex count.
        mesh.SetTriangles(triangleVertexIndices, 0);
        // Bounds are copied from the source rather than recalculated. The offset shell is slightly
        // larger, so this is an approximation.
        mesh.bounds = source.bounds;
        return mesh;
    }

    Material GetTintMaterial() {
        if (tintMaterial != null) return tintMaterial;
        // The URP unlit shader is tried first. The other two are fallbacks.
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        // The shader is created once and cached. The same material is shared by every overlay and
        // destroyed in OnDestroy.
        tintMaterial = new Material(shader);
        // URP specifics: _Surface=1 (transparent), _Blend=0 (alpha), render
        // queue 3000, no depth writes, no backface culling (two-sided tint).
        if (tintMaterial.HasProperty("_Surface")) tintMaterial.SetFloat("_Surface", 1f);
        if (tintMaterial.HasProperty("_Blend")) tintMaterial.SetFloat("_Blend", 0f);
        if (tintMaterial.HasProperty("_SrcBlend")) tintMaterial.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        if (tintMaterial.HasProperty("_DstBlend")) tintMaterial.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        if (tintMaterial.HasProperty("_ZWrite")) tintMaterial.SetFloat("_ZWrite", 0f);
        if (tintMaterial.HasProperty("_Cull")) tintMaterial.SetFloat("_Cull", (float)CullMode.Off);
        tintMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        tintMaterial.DisableKeyword("_ALPHATEST_ON");
        tintMaterial.renderQueue = (int)RenderQueue.Transparent;
        if (tintMaterial.HasProperty("_BaseColor")) tintMaterial.SetColor("_BaseColor", tintColor);
        if (tintMaterial.HasProperty("_Color")) tintMaterial.SetColor("_Color", tintColor);
        return tintMaterial;
    }

    void ApplyVisibility() {
        // The tint shows only while the tool is on, nothing hides it for a capture, ghosting isn't
        // applied and something is marked.
        bool show = toolActive && !captureHidden && ghoster != null && !ghoster.IsApplied && ghoster.HasMarks;
        foreach (var go in overlayObjects) {
            if (go != null) go.SetActive(show);
        }
    }

    void ClearOverlays() {
        foreach (var go in overlayObjects) {
            if (go == null) continue;
            var mf = go.GetComponent<MeshFilter>();
            // Each tint mesh is created per overlay and owned here, so it is destroyed with its
            // object to avoid leaking meshes.
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            Destroy(go);
        }
        overlayObjects.Clear();
    }
}

// Tags the tint overlay objects.
public class GhostOverlayMarker : MonoBehaviour { }
