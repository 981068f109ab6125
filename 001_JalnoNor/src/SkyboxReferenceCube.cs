/*
 * Shows a skybox the user picks as a see-through cube of six textured faces around the current
 * model. The cube is only a visual guide. LoadReference drives the flow: it checks that a skybox
 * is loaded, asks for images, discards any earlier reference, builds the cube, then applies the
 * stored opacity and yaw. The root object and the per-face materials, textures and meshes are held
 * in fields and released together by RemoveReferenceQuiet. SetOpacity and SetYaw store their value
 * even when no cube exists, so the next build picks it up.
 */
using UnityEngine;
using UnityEngine.Rendering;
using JalnoNor.AssetForge;
using JalnoNor.Skybox;

public class SkyboxReferenceCube : MonoBehaviour
{
    public SkyboxController skybox;
    public StatusBarController statusBar;
    public float sizeFactor = 0.9f; // scale relative to the 10-unit paint cube
    public float opacity = 0.5f;
    public float yawDeg = 0f;      // rotation of the reference cube about Y, in degrees

    private GameObject root;
    /// <summary>
    /// One material per face, indexed like meshes and textures.
    /// </summary>
    private Material[] materials;
    private Texture2D[] textures;
    private Mesh[] meshes;

    /// <summary>
    /// RemoveReferenceQuiet nulls root, so this turns false again after removal.
    /// </summary>
    public bool IsLoaded() { return root != null; }

    /// <summary>
    /// Lets the user pick a reference skybox (six faces or one panorama) and shows it as a
    /// see-through cube around the paint cube.
    /// </summary>
    public void LoadReference()
    {
        if (skybox == null || !skybox.IsSkyboxLoaded()) { Report("Load a skybox first (Starters > Skybox).", true); return; }
        string error;
        Texture2D[] loaded = SkyboxImageSet.LoadInteractive("Choose a Reference Skybox (six faces or one panorama)", out error);
        if (loaded == null)
        {
            if (!string.IsNullOrEmpty(error)) { Report(error, true); }
            return;
        }
        // Cleanup runs only after a successful pick, so a cancelled or failed dialog leaves the
        // current reference in place.
        RemoveReferenceQuiet();
        textures = loaded;
        BuildCube();
        // Ghost materials get no tint when built, so opacity and yaw are applied here. Both reuse
        // the stored fields, so values set before loading carry over.
        SetOpacity(opacity);
        SetYaw(yawDeg);
        Report("Reference skybox loaded at " + Mathf.RoundToInt(opacity * 100f) +
               "% - paint lands through it, and it is never exported.", false);
    }

    public void SetOpacity(float a)
    {
        opacity = Mathf.Clamp01(a);
        if (materials == null) { return; }
        for (int i = 0; i < materials.Length; i++)
        {
            if (materials[i] == null) { continue; }
            // The tint stays white so texture colours pass through unchanged and only alpha
            // varies; for example, 0.5 gives a half-transparent face. Both property names are
            // tried so that either shader layout gets the tint.
            Color c = new Color(1f, 1f, 1f, opacity);
            if (materials[i].HasProperty("_BaseColor")) { materials[i].SetColor("_BaseColor", c); }
            if (materials[i].HasProperty("_Color")) { materials[i].SetColor("_Color", c); }
        }
    }

    /// <summary>Rotates the whole reference cube around the paint cube (degrees about Y).
    /// Painting still targets the paint cube; this is only a visual guide.</summary>
    public void SetYaw(float deg)
    {
        yawDeg = deg;
        // The rotation is absolute, not incremental: calling this twice with 30 leaves the cube at
        // 30 degrees.
        if (root != null) { root.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f); }
    }

    public void RemoveReference()
    {
        bool had = root != null;
        RemoveReferenceQuiet();
        if (had) { Report("Reference skybox removed.", false); }
    }

    private void BuildCube()
    {
        // sizeFactor is clamped below 1 so the reference stays inside the 10-unit paint cube: 0.9
        // gives 9 units, 1.5 gives 9.9 and 0.1 gives 2.
        float size = 10f * Mathf.Clamp(sizeFactor, 0.2f, 0.99f);
        root = new GameObject("SkyboxReference");
        root.transform.position = PaintCubeCenter();
        Mesh[] faceMeshes = MeshBuild.MakeInwardCube(size);
        meshes = faceMeshes;
        materials = new Material[6];
        for (int i = 0; i < 6; i++)
        {
            // The face index i selects the mesh, the texture and the material alike, so the meshes
            // from MakeInwardCube and the loaded textures must share one face order.
            GameObject face = new GameObject("Ref" + ((CubeFace)i).ToString());
            // With worldPositionStays false, each face sits at the root's local origin, so moving
            // or rotating root moves the whole cube.
            face.transform.SetParent(root.transform, false);
            face.AddComponent<MeshFilter>().sharedMesh = faceMeshes[i];
            MeshRenderer r = face.AddComponent<MeshRenderer>();
            materials[i] = BuildGhostMaterial(textures != null ? textures[i] : null);
            r.sharedMaterial = materials[i];
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }

    /// <summary>Unlit, transparent ghost look, so the reference stays a see-through guide.</summary>
    public static Material BuildGhostMaterial(Texture2D tex)
    {
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) { sh = Shader.Find("Unlit/Transparent"); }
        Material m = new Material(sh);
        m.name = "SkyboxReferenceGhost";
        if (tex != null)
        {
            // Clamp stops edge texels from sampling the opposite border, which would show as seams
            // along the cube edges. This changes the passed texture itself.
            tex.wrapMode = TextureWrapMode.Clamp;
            if (m.HasProperty("_BaseMap")) { m.SetTexture("_BaseMap", tex); }
            if (m.HasProperty("_MainTex")) { m.SetTexture("_MainTex", tex); }
        }
        // Only shaders that expose _Surface get the transparency switch: alpha blending, no depth
        // writes and the transparent queue.
        if (m.HasProperty("_Surface"))
        {
            m.SetFloat("_Surface", 1f); // transparent
            m.SetFloat("_Blend", 0f);
            m.SetOverrideTag("RenderType", "Transparent");
            if (m.HasProperty("_SrcBlend")) { m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha); }
            if (m.HasProperty("_DstBlend")) { m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha); }
            if (m.HasProperty("_ZWrite")) { m.SetFloat("_ZWrite", 0f); }
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = (int)RenderQueue.Transparent;
        }
        m.SetShaderPassEnabled("ShadowCaster", false);
        return m;
    }

    /// <summary>Center of the painted-model bounds, so the reference overlaps the paintable cube.</summary>
    private Vector3 PaintCubeCenter()
    {
        GameObject model = skybox != null && skybox.appManager != null && skybox.appManager.modelImporter != null
            ? skybox.appManager.modelImporter.currentModel : null;
        // With no model or no renderers, the cube falls back to the world origin.
        if (model == null) { return Vector3.zero; }
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        if (renderers == null || renderers.Length == 0) { return Vector3.zero; }
        Bounds b = renderers[0].bounds;
        // The bounds are in world space, so the union covers every renderer. For example, two
        // boxes 2 wide centred at X 0 and X 2 span -1 to 3, giving a center of 1.
        for (int i = 1; i < renderers.Length; i++) { b.Encapsulate(renderers[i].bounds); }
        return b.center;
    }

    private void RemoveReferenceQuiet()
    {
        if (root != null) { Destroy(root); root = null; }
        if (materials != null)
        {
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null) { Destroy(materials[i]); }
            }
            materials = null;
        }
        // Textures are freed through SkyboxImageSet, the same type that loaded them.
        if (textures != null) { SkyboxImageSet.DestroyAll(textures); textures = null; }
        if (meshes != null)
        {
            for (int i = 0; i < meshes.Length; i++)
            {
                if (meshes[i] != null) { Destroy(meshes[i]); }
            }
            // Each field is nulled after its objects are destroyed, so a repeated call does
            // nothing.
            meshes = null;
        }
    }

    private void Report(string message, bool isError)
    {
        if (isError) { Debug.LogWarning("[SkyboxReferenceCube] " + message); }
        else { Debug.Log("[SkyboxReferenceCube] " + message); }
        // Errors and notices reach the status bar alike; only the console log level differs.
        if (statusBar != null) { statusBar.SetStatus(message); }
    }
}
