using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

// Thin renderer around the imported reference. Lives on the copy of it whose
// sole purpose is being drawn. Two jobs.
//
// The ghost. Every material on the copy is replaced at load with an instance
// of Hidden/SMP/ReferenceGhost that samples the imported albedo and tint.
//
// The capture shader. A second set of instances of Hidden/SMP/ReferenceCapture,
// built from the same albedo and tint, can be swapped in for the UV space view.
//
// ReferenceLayer keeps the reference on its own layer, so whatever must not
// see it can cull it. The colliders are removed so it is never a raycast target.
public class ReferenceMeshRenderer : MonoBehaviour
{
    /// <summary>
    /// Read by ApplyVisibility; captureHidden can still hide the renderers while this stays true.
    /// </summary>
    public bool visible = true;
    /// <summary>
    /// Pushed to every ghost and capture instance as _Opacity. SetOpacity clamps it to 0..1, but a
    /// value set directly is applied as it stands.
    /// </summary>
    public float opacity = 0.35f;
    public Camera viewCamera;
    // The UV space moving brush sets this so nothing else has to know which
    // tool is active.
    public bool captureHidden;

    /// <summary>
    /// These lists run in parallel: index i of ghostRenderers pairs with ghostSets[i],
    /// captureSets[i] and originalSets[i]. ghostMaterials is flat and holds both kinds of instance.
    /// </summary>
    List<Renderer> ghostRenderers = new List<Renderer>();
    List<Material> ghostMaterials = new List<Material>();
    List<Material[]> ghostSets = new List<Material[]>();
    List<Material[]> captureSets = new List<Material[]>();
    List<Material[]> originalSets = new List<Material[]>();
    bool wearingCapture;

    public GameObject root;
    Shader ghostShader;
    Shader captureShader;

    /// <summary>
    /// Serialized lists can come back null after a domain reload, so every entry point calls this
    /// before touching them.
    /// </summary>
    void EnsureLists()
    {
        if (ghostRenderers == null) ghostRenderers = new List<Renderer>();
        if (ghostMaterials == null) ghostMaterials = new List<Material>();
        if (ghostSets == null) ghostSets = new List<Material[]>();
        if (captureSets == null) captureSets = new List<Material[]>();
        if (originalSets == null) originalSets = new List<Material[]>();
    }

    public void Adopt(GameObject referenceRoot)
    {
        EnsureLists();
        // Adopting again first destroys the instances made for the previous root, so they do not
        // leak.
        Forget();
        root = referenceRoot;
        if (root == null) return;

        // Includes inactive children, so a collider on a hidden part is removed too.
        foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
        {
            // Destroy is deferred to the end of the frame, so a raycast in this same frame can
            // still hit these colliders.
            Destroy(col);
        }

        // Optional: without the layer the reference stays where it was.
        int refLayer = ReferenceLayer();
        if (refLayer >= 0) SetLayerRecursive(root.transform, refLayer);

        // The lookup is cached. A shader that is missing is looked up again on the next Adopt.
        if (ghostShader == null) ghostShader = Shader.Find("Hidden/SMP/ReferenceGhost");
        if (captureShader == null) captureShader = Shader.Find("Hidden/SMP/ReferenceCapture");
        // Loading carries on with null materials. The renderers then draw nothing, but they stay
        // registered so the swap indices still line up.
        if (ghostShader == null || captureShader == null)
        {
            Debug.LogError("[ReferenceMeshRenderer] Missing reference shader(s) - ghost="
                + (ghostShader != null) + " capture=" + (captureShader != null)
                + ". The reference will not draw and the brush will transfer nothing.");
        }

        // Mesh renderers come first, then skinned ones. This matches the order in
        // ReferenceMeshSource.CollectRenderers.
        MeshRenderer[] mfs = root.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < mfs.Length; i++) Capture(mfs[i]);
        SkinnedMeshRenderer[] smrs = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < smrs.Length; i++) Capture(smrs[i]);

        // New instances start without _Opacity, so the current values are pushed once after they
        // are built.
        ApplyOpacity();
        ApplyVisibility();
    }

    /// <summary>
    /// Builds a ghost and a capture instance for each material slot of r. Both slot arrays have the
    /// same length as the renderer's own array, so each submesh keeps its slot.
    /// </summary>
    void Capture(Renderer r)
    {
        EnsureLists();
        if (r == null) return;

        Material[] shared = r.sharedMaterials;
        if (shared == null) shared = new Material[0];

        Material[] ghosts = new Material[shared.Length];
        Material[] caps = new Material[shared.Length];
        for (int i = 0; i < shared.Length; i++)
        {
            Material imported = shared[i];
            Texture baseTex = BaseTextureOf(imported);
            Color baseCol = BaseColorOf(imported);

            // A null shader leaves a null entry, so ghosts, caps and ghostMaterials stay the same
            // length as shared.
            Material g = ghostShader != null ? new Material(ghostShader) : null;
            if (g != null)
            {
                g.name = "ReferenceGhost";
                // A missing albedo falls back to white, so the tint alone gives the colour.
                g.SetTexture("_MainTex", baseTex != null ? baseTex : Texture2D.whiteTexture);
                g.SetColor("_Tint", baseCol);
            }
            ghosts[i] = g;
            // Capture instances go into the same list, so ApplyOpacity and Forget reach both
            // kinds.
            ghostMaterials.Add(g);

            Material c = captureShader != null ? new Material(captureShader) : null;
            if (c != null)
            {
                c.name = "ReferenceCapture";
                c.SetTexture("_MainTex", baseTex != null ? baseTex : Texture2D.whiteTexture);
                c.SetColor("_Tint", baseCol);
            }
            caps[i] = c;
            ghostMaterials.Add(c);
        }

        // One array per renderer, handed out once - never mutated, so the
        // swap assigns a reference instead of allocating.
        r.sharedMaterials = ghosts;
        ghostSets.Add(ghosts);
        captureSets.Add(caps);
        originalSets.Add(shared);
        // The overlay must not cast or receive shadows on the user's model.
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        ghostRenderers.Add(r);
    }

    // Flip the SAME instances rather than rebuilding: no texture handles move.
    public void SetCaptureMaterials(bool on)
    {
        EnsureLists();
        // Asking for the current state does nothing, so repeated calls each frame cost nothing.
        if (wearingCapture == on) return;
        for (int i = 0; i < ghostRenderers.Count; i++)
        {
            Renderer r = ghostRenderers[i];
            // Skips renderers that were destroyed with the imported object. The index checks guard
            // against the lists having drifted apart.
            if (r == null || i >= ghostSets.Count || i >= captureSets.Count) continue;
            r.sharedMaterials = on ? captureSets[i] : ghostSets[i];
        }
        wearingCapture = on;
    }

    // Destroys the ghost instances this component made. The shared materials
    // that came with the mesh file are not disturbed.
    public void Forget()
    {
        EnsureLists();
        for (int i = 0; i < ghostRenderers.Count && i < originalSets.Count; i++)
        {
            if (ghostRenderers[i] != null) ghostRenderers[i].sharedMaterials = originalSets[i];
        }
        originalSets.Clear();
        for (int i = 0; i < ghostMaterials.Count; i++)
        {
            // Only instances made by Capture are destroyed. The imported materials are left for
            // their owner.
            if (ghostMaterials[i] != null) Destroy(ghostMaterials[i]);
        }
        ghostMaterials.Clear();
        ghostRenderers.Clear();
        ghostSets.Clear();
        captureSets.Clear();
        wearingCapture = false;
        // The renderers are back on their imported materials, so call Adopt before drawing the
        // ghost again.
        root = null;
    }

    public void SetVisible(bool on)
    {
        visible = on;
        ApplyVisibility();
    }

    public bool IsVisible() { return visible; }

    public void SetOpacity(float value01)
    {
        opacity = Mathf.Clamp01(value01);
        ApplyOpacity();
    }

    public float GetOpacity() { return opacity; }

    void ApplyOpacity()
    {
        EnsureLists();
        for (int i = 0; i < ghostMaterials.Count; i++)
        {
            if (ghostMaterials[i] != null) ghostMaterials[i].SetFloat("_Opacity", opacity);
        }
    }

    // Every renderer, regardless of visible/captureHidden.
    public void SetRenderersEnabled(bool on)
    {
        EnsureLists();
        for (int i = 0; i < ghostRenderers.Count; i++)
        {
            if (ghostRenderers[i] != null) ghostRenderers[i].enabled = on;
        }
    }

    public void ApplyVisibility()
    {
        // Both flags must allow it. If either hides the reference, every renderer is off.
        SetRenderersEnabled(visible && !captureHidden);
    }

    // Which layer the reference lives on, so that everything which must not see
    // it can be told apart from everything which must. The layer is declared in
    // ProjectSettings/TagManager.asset and looked up by name.
    public static int ReferenceLayer()
    {
        // Returns -1 when the layer is missing. Callers must test for a value below zero and not
        // use it as a layer.
        int layer = OrientationGizmo.ReferenceMeshLayer();
        if (layer >= 0) return layer;
        // Not a silent fallback: on the default layer the reference would be a
        // paint target.
        Debug.LogError("[ReferenceMeshRenderer] The 'ReferenceMesh' layer is missing from ProjectSettings/TagManager.asset. The reference mesh feature is DISABLED rather than falling back to the default layer, because on the default layer the reference is a paint target, the capture camera would photograph the user's own model, and hiding 'the reference layer' from the view camera would hide everything. Add a User Layer named ReferenceMesh.");
        return -1;
    }

    static void SetLayerRecursive(Transform t, int layer)
    {
        if (t == null) return;
        t.gameObject.layer = layer;
        // Applied to inactive children as well, so a part switched on later is still culled.
        for (int i = 0; i < t.childCount; i++) SetLayerRecursive(t.GetChild(i), layer);
    }

    // The hide for the UV space moving brush, which has to erase the reference
    // from its own render textures.
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        ApplyVisibility();
    }

    // URP unlit: _BaseMap / _MainTex / mainTexture in that order.
    static Texture BaseTextureOf(Material mat)
    {
        if (mat == null) return null;
        // A slot that exists but is empty falls through to the next property and is not returned
        // as null.
        if (mat.HasProperty("_BaseMap")) { Texture t = mat.GetTexture("_BaseMap"); if (t != null) return t; }
        if (mat.HasProperty("_MainTex")) { Texture t = mat.GetTexture("_MainTex"); if (t != null) return t; }
        return mat.mainTexture;
    }

    static Color BaseColorOf(Material mat)
    {
        if (mat == null) return Color.white;
        // When a property exists its value is used as it is. White is used only when neither
        // property exists.
        if (mat.HasProperty("_BaseColor")) return mat.GetColor("_BaseColor");
        if (mat.HasProperty("_Color")) return mat.GetColor("_Color");
        return Color.white;
    }

    void OnDestroy() { Forget(); }
}
