/*
 * Shows a ground-plane grid by creating a child quad on the XZ plane with a material built from
 * the Custom/OriginGrid shader. OnEnable builds the quad and material, and Update copies every
 * inspector value onto the material each frame so edits show at once. OnDisable and OnDestroy free
 * the quad, its mesh and the material. The grid itself is drawn by the shader; this class only
 * supplies the geometry and parameters.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// ExecuteAlways runs OnEnable, Update and OnDisable in the editor as well, so the grid shows
/// without entering play mode.
/// </summary>
[ExecuteAlways]
public class OriginGrid : MonoBehaviour
{
    [Header("Grid")]
    public float minorSpacing = 1f;
    public int   majorEvery   = 5;
    /// <summary>
    /// The quad spans -gridExtent to gridExtent on X and Z, so 100 gives a 200 by 200 quad. It is
    /// read only when the mesh is built, so changing it takes effect after a disable and enable.
    /// </summary>
    public float gridExtent   = 100f;   // half-width of the quad

    [Header("Line width (pixels)")]
    public float lineWidth = 1f;
    public float axisWidth = 1.5f;

    [Header("Colors")]
    public Color minorColor = new Color(1f, 1f, 1f, 0.04f);
    public Color majorColor = new Color(1f, 1f, 1f, 0.08f);
    public Color xAxisColor = new Color(0.8f, 0.2f, 0.2f, 0.35f);
    public Color zAxisColor = new Color(0.3f, 0.4f, 0.9f, 0.35f);

    [Header("Fade (distance-based)")]
    public float fadeStart       = 0.3f;
    public float fadeEnd         = 1.2f;
    public float minFadeDistance = 2f;

    /// <summary>
    /// Objects owned by this component; DestroyGrid frees all three.
    /// </summary>
    GameObject gridQuad;
    MeshRenderer gridRenderer;
    Material gridMaterial;

    void OnEnable() { CreateGrid(); PushProperties(); }
    void OnDisable() { DestroyGrid(); }
    void Update() { PushProperties(); }

    void CreateGrid()
    {
        // Stops a repeated OnEnable from building a second quad while one is still tracked.
        if (gridQuad != null) return;

        var shader = Shader.Find("Custom/OriginGrid");
        // Without the shader nothing is created, and PushProperties then does nothing because the
        // material stays null.
        if (shader == null) { Debug.LogError("[OriginGrid] Could not find Custom/OriginGrid shader."); return; }

        // HideAndDontSave keeps the material out of the hierarchy and out of the saved scene.
        gridMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };

        // A quad saved with the scene is untracked, so it is removed before a new one is built. The
        // quad takes no DontSave flag: FindObjectsOfType would then skip it in FindGridRenderer.
        for (Transform stale = transform.Find("OriginGrid_Quad"); stale != null; stale = transform.Find("OriginGrid_Quad"))
            DestroyImmediate(stale.gameObject);
        gridQuad = new GameObject("OriginGrid_Quad");
        gridQuad.transform.SetParent(transform, false);
        gridQuad.transform.localPosition = Vector3.zero;
        gridQuad.transform.localRotation = Quaternion.identity;

        gridQuad.AddComponent<MeshFilter>().sharedMesh = BuildXZQuad();

        gridRenderer = gridQuad.AddComponent<MeshRenderer>();
        gridRenderer.sharedMaterial = gridMaterial;
        gridRenderer.shadowCastingMode = ShadowCastingMode.Off;
        gridRenderer.receiveShadows = false;
    }

    Mesh BuildXZQuad()
    {
        var mesh = new Mesh();
        mesh.name = "OriginGrid_XZQuad";

        float h = gridExtent;
        mesh.vertices = new[]
        {
            new Vector3(-h, 0f, -h),
            new Vector3(-h, 0f,  h),
            new Vector3( h, 0f,  h),
            new Vector3( h, 0f, -h),
        };
        // The vertices run (-h,-h), (-h,h), (h,h), (h,-h); seen from above this winding is
        // clockwise, which Unity treats as front-facing, matching the up normals.
        mesh.triangles = new[] { 0,1,2, 0,2,3 };
        mesh.normals   = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
        // The bounds are 4h on each side against a 2h-wide quad, and they are given height on Y as
        // well although the quad is flat.
        mesh.bounds    = new Bounds(Vector3.zero, Vector3.one * h * 4);

        return mesh;
    }

    void PushProperties()
    {
        if (gridMaterial == null) return;
        gridMaterial.SetFloat("_MinorSpacing", minorSpacing);
        // majorEvery is an int but is sent to the shader as a float.
        gridMaterial.SetFloat("_MajorEvery",   majorEvery);
        gridMaterial.SetColor("_MinorColor",   minorColor);
        gridMaterial.SetColor("_MajorColor",   majorColor);
        gridMaterial.SetColor("_XAxisColor",   xAxisColor);
        gridMaterial.SetColor("_ZAxisColor",   zAxisColor);
        gridMaterial.SetFloat("_LineWidth",    lineWidth);
        gridMaterial.SetFloat("_AxisWidth",    axisWidth);
        gridMaterial.SetFloat("_FadeStart",    fadeStart);
        gridMaterial.SetFloat("_FadeEnd",      fadeEnd);
        gridMaterial.SetFloat("_MinFadeDist",  minFadeDistance);
    }

    void DestroyGrid()
    {
        if (gridQuad != null)
        {
            var mf = gridQuad.GetComponent<MeshFilter>();
            // The mesh is built at runtime and is not destroyed with the GameObject, so it is
            // destroyed explicitly first.
            if (mf != null && mf.sharedMesh != null) DestroyImmediate(mf.sharedMesh);
            DestroyImmediate(gridQuad);
            gridQuad = null;
            gridRenderer = null;
        }
        if (gridMaterial != null) { DestroyImmediate(gridMaterial); gridMaterial = null; }
    }

    /// <summary>
    /// When OnDisable has already run, this second DestroyGrid call finds every field null and does
    /// nothing.
    /// </summary>
    void OnDestroy() { DestroyGrid(); }
}
