/*
 * Records the texture maps and scalar factors of each material on an imported model, keyed by
 * renderer and material slot, for later lookup by the channel seeder. ProcessModel empties the
 * list, picks a layout from the import file's extension, then visits every renderer, including
 * inactive ones, and each non-null shared material. Capture reads each map under one or two
 * property names and keeps the set only if some map was found. Lookup returns the first entry
 * matching a renderer and slot. ImportedPbrMapSet holds one material's maps, factors and layout.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
public class ImportedPbrMapCapture : MonoBehaviour
{
    public ModelImporter modelImporter;

    /// <summary>
    /// Entries appear in renderer order, then by material slot index.
    /// </summary>
    public List<ImportedPbrMapSet> captured = new List<ImportedPbrMapSet>();

    public bool captureEnabled = true;
    public bool logCaptures;

    /// <summary>
    /// IDs are computed once; Capture tries paired names such as _BaseMap then _MainTex, and
    /// _Smoothness then _Glossiness.
    /// </summary>
    static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    static readonly int MetallicGlossMapId = Shader.PropertyToID("_MetallicGlossMap");
    static readonly int SpecGlossMapId = Shader.PropertyToID("_SpecGlossMap");
    static readonly int BumpMapId = Shader.PropertyToID("_BumpMap");
    static readonly int OcclusionMapId = Shader.PropertyToID("_OcclusionMap");
    static readonly int MetallicId = Shader.PropertyToID("_Metallic");
    static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
    static readonly int GlossinessId = Shader.PropertyToID("_Glossiness");
    static readonly int BumpScaleId = Shader.PropertyToID("_BumpScale");

    public void ProcessModel(GameObject model)
    {
        // Cleared even when capture is off or the model is null, so no sets from an earlier import
        // remain.
        captured.Clear();
        if (!captureEnabled || model == null) return;

        PbrMapLayout layout = LayoutForCurrentImport();
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            Renderer rend = renderers[r];
            if (rend == null) continue;
            Material[] mats = rend.sharedMaterials;
            if (mats == null) continue;
            // The slot index s is stored as subMesh, which is what Lookup compares against a paint
            // manager's SubMesh.
            for (int s = 0; s < mats.Length; s++)
            {
                Material mat = mats[s];
                if (mat == null) continue;
                ImportedPbrMapSet set = Capture(rend, s, mat, layout);
                if (set == null) continue;
                captured.Add(set);
                if (logCaptures) Debug.Log("[ImportedPbrMapCapture] " + set);
            }
        }
        if (logCaptures) Debug.Log("[ImportedPbrMapCapture] captured " + captured.Count + " material(s) with PBR maps, layout " + layout + ".");
    }

    /// <summary>
    /// A linear scan, so the cost grows with the number of captured materials; returns null for a
    /// null renderer or no match.
    /// </summary>
    public ImportedPbrMapSet Lookup(Renderer renderer, int subMesh)
    {
        if (renderer == null) return null;
        for (int i = 0; i < captured.Count; i++)
        {
            ImportedPbrMapSet set = captured[i];
            if (set != null && set.renderer == renderer && set.subMesh == subMesh) return set;
        }
        return null;
    }

    public void Clear()
    {
        captured.Clear();
    }

    /// <summary>
    /// Only .glb or .gltf, in any letter case, gives Gltf; for example "Tank.GLB" becomes ".glb"
    /// and maps to Gltf, while a missing path or extension gives Unity.
    /// </summary>
    public PbrMapLayout LayoutForCurrentImport()
    {
        string path = modelImporter != null ? modelImporter.currentFilePath : null;
        if (string.IsNullOrEmpty(path)) return PbrMapLayout.Unity;
        string ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return PbrMapLayout.Unity;
        ext = ext.ToLowerInvariant();
        if (ext == ".glb" || ext == ".gltf") return PbrMapLayout.Gltf;
        return PbrMapLayout.Unity;
    }

    static ImportedPbrMapSet Capture(Renderer rend, int subMesh, Material mat, PbrMapLayout layout)
    {
        ImportedPbrMapSet set = new ImportedPbrMapSet();
        set.renderer = rend;
        set.subMesh = subMesh;
        set.material = mat;
        set.layout = layout;

        if (mat.HasProperty(MetallicGlossMapId)) set.metallicRoughnessMap = mat.GetTexture(MetallicGlossMapId);
        // The spec-gloss map is used only when no metallic-gloss texture was found.
        if (set.metallicRoughnessMap == null && mat.HasProperty(SpecGlossMapId)) set.metallicRoughnessMap = mat.GetTexture(SpecGlossMapId);

        if (mat.HasProperty(BumpMapId)) set.normalMap = mat.GetTexture(BumpMapId);

        if (mat.HasProperty(OcclusionMapId)) set.occlusionMap = mat.GetTexture(OcclusionMapId);

        if (mat.HasProperty(BaseMapId)) set.baseColorMap = mat.GetTexture(BaseMapId);
        if (set.baseColorMap == null && mat.HasProperty(MainTexId)) set.baseColorMap = mat.GetTexture(MainTexId);

        // A material with only a base colour map is still kept, since HasAnyMap ignores base
        // colour.
        if (!set.HasAnyMap() && set.baseColorMap == null) return null;

        if (mat.HasProperty(MetallicId)) set.metallicFactor = Mathf.Clamp01(mat.GetFloat(MetallicId));
        // Smoothness becomes roughness as 1 minus the value; for example, smoothness 0.3 gives
        // roughness 0.7. _Smoothness wins over _Glossiness, and with neither the default of 1
        // stays.
        if (mat.HasProperty(SmoothnessId)) set.roughnessFactor = Mathf.Clamp01(1f - mat.GetFloat(SmoothnessId));
        else if (mat.HasProperty(GlossinessId)) set.roughnessFactor = Mathf.Clamp01(1f - mat.GetFloat(GlossinessId));
        // Unlike the other factors, the normal scale is not clamped.
        if (mat.HasProperty(BumpScaleId)) set.normalScale = mat.GetFloat(BumpScaleId);

        return set;
    }
}
/// <summary>
/// Holds one material slot's maps and factors as read by Capture.
/// </summary>
public class ImportedPbrMapSet
{
    public Renderer renderer;
    public int subMesh;
    public Material material;
    public PbrMapLayout layout;

    public Texture baseColorMap;
    public Texture metallicRoughnessMap;
    public Texture normalMap;
    public Texture occlusionMap;

    /// <summary>
    /// These defaults remain when a material lacks the matching float property.
    /// </summary>
    public float metallicFactor = 1f;
    public float roughnessFactor = 1f;
    public float normalScale = 1f;

    /// <summary>
    /// Counts only metallic-roughness, normal and occlusion maps, not base colour.
    /// </summary>
    public bool HasAnyMap()
    {
        return metallicRoughnessMap != null || normalMap != null || occlusionMap != null;
    }

    /// <summary>
    /// Used in capture logs; a missing map prints as "-" and base colour is not shown.
    /// </summary>
    public override string ToString()
    {
        return "[" + (renderer != null ? renderer.gameObject.name : "null") + " sub " + subMesh
             + " layout=" + layout
             + " mr=" + (metallicRoughnessMap != null ? metallicRoughnessMap.width + "x" + metallicRoughnessMap.height : "-")
             + " n=" + (normalMap != null ? normalMap.width + "x" + normalMap.height : "-")
             + " ao=" + (occlusionMap != null ? occlusionMap.width + "x" + occlusionMap.height : "-")
             + " metallicFactor=" + metallicFactor + " roughnessFactor=" + roughnessFactor + "]";
    }
}
