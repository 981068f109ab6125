/*
 * Scans every renderer under a model, including inactive ones. Each material whose name contains
 * one of the configured keywords is switched to alpha-blended rendering and its colour alpha is
 * set to zero, so the surface draws invisible. ProcessModel drives the pass, NameMatches decides
 * each material, and the two static helpers edit the material in place. A count of hidden
 * materials is logged when logChanges is set.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Rendering;

/// <summary>
/// Blanks specific eye and lash materials that ship with an opaque placeholder color, leaving
/// them fully transparent. Matching is case-insensitive substring on the material name.
/// </summary>
public class SpecialMaterialCleanup : MonoBehaviour
{
    /// <summary>
    /// Property IDs are resolved once and shared by all calls, which avoids repeated string
    /// lookups.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
    private static readonly int BlendId = Shader.PropertyToID("_Blend");
    private static readonly int ModeId = Shader.PropertyToID("_Mode");
    private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
    private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
    private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");

    public bool cleanupEnabled = true;
    public string[] hideNameKeywords = new[] { "eyelashes", "eyemoisture", "tear", "cornea" };
    public bool logChanges = false;

    public void ProcessModel(GameObject model)
    {
        if (!cleanupEnabled || model == null) { return; }
        int touched = 0;
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            Renderer rend = renderers[r];
            if (rend == null) { continue; }
            // Shared materials are edited in place, so any other renderer using the same material
            // turns transparent too. A material found on several renderers is processed and
            // counted once per slot.
            Material[] mats = rend.sharedMaterials;
            if (mats == null) { continue; }
            for (int m = 0; m < mats.Length; m++)
            {
                Material mat = mats[m];
                if (mat == null) { continue; }
                if (!NameMatches(mat.name)) { continue; }
                // Transparency is set first because under opaque blending a zero alpha would have
                // no visible effect.
                SetMaterialTransparent(mat);
                SetAlphaZero(mat);
                touched++;
            }
        }
        if (logChanges)
        {
            Debug.Log("[SpecialMaterialCleanup] hid " + touched + " special material(s) (eyelash/eye-moisture/tear/cornea).");
        }
    }

    private bool NameMatches(string materialName)
    {
        if (string.IsNullOrEmpty(materialName) || hideNameKeywords == null) { return false; }
        string lower = materialName.ToLowerInvariant();
        for (int i = 0; i < hideNameKeywords.Length; i++)
        {
            string keyword = hideNameKeywords[i];
            // Empty keywords are skipped because every string contains the empty string, so one
            // would match all materials.
            if (string.IsNullOrEmpty(keyword)) { continue; }
            // Both sides are lowered, so "Eyelashes_Mat" matches "eyelashes".
            if (lower.Contains(keyword.ToLowerInvariant())) { return true; }
        }
        return false;
    }

    private static void SetMaterialTransparent(Material mat)
    {
        if (mat.HasProperty(SurfaceId)) { mat.SetFloat(SurfaceId, 1f); }
        if (mat.HasProperty(BlendId)) { mat.SetFloat(BlendId, 0f); }
        // Each property is set only if the shader declares it, so materials whose shaders use
        // either set of property names are handled.
        if (mat.HasProperty(ModeId)) { mat.SetFloat(ModeId, 3f); }
        mat.SetOverrideTag("RenderType", "Transparent");
        if (mat.HasProperty(SrcBlendId)) { mat.SetInt(SrcBlendId, (int)BlendMode.SrcAlpha); }
        if (mat.HasProperty(DstBlendId)) { mat.SetInt(DstBlendId, (int)BlendMode.OneMinusSrcAlpha); }
        if (mat.HasProperty(ZWriteId)) { mat.SetInt(ZWriteId, 0); }
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Only alpha blending stays enabled; the alpha-test and premultiply keywords are turned
        // off.
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.EnableKeyword("_ALPHABLEND_ON");
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        mat.renderQueue = (int)RenderQueue.Transparent;
    }

    private static void SetAlphaZero(Material mat)
    {
        if (mat.HasProperty(BaseColorId))
        {
            Color c = mat.GetColor(BaseColorId);
            // The RGB values stay as they are; only alpha changes.
            c.a = 0f;
            mat.SetColor(BaseColorId, c);
        }
        if (mat.HasProperty(ColorId))
        {
            Color c = mat.GetColor(ColorId);
            c.a = 0f;
            mat.SetColor(ColorId, c);
        }
    }
}
