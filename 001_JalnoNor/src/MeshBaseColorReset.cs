using UnityEngine;

/// <summary>
/// Forces every paintable material's base color to white on imported models, so an imported
/// model is never tinted or recolored by its own source data — it always shows only the paint
/// layers, at full opacity.
///
/// Called once per loaded model through ProcessModel(root), before the starting material state
/// is captured.
///
/// Emission is left untouched: this only sets _BaseColor and _Color.
///
/// Toggle `resetEnabled` to turn this on/off entirely.
/// </summary>
public class MeshBaseColorReset : MonoBehaviour
{
    [Tooltip("Master toggle. When off, ProcessModel does nothing and materials load with their original base color.")]
    public bool resetEnabled = true;

    [Tooltip("The base color forced onto every material when reset is on.")]
    public Color baseColor = Color.white;

    [Tooltip("Log how many materials were forced to white per load.")]
    public bool logChanges = false;

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// Called once on each loaded model, BEFORE its materials are captured. Skips
    /// PaintSurfaceExclude renderers (gizmo/3D-cursor meshes own their flat colors).
    /// </summary>
    public void ProcessModel(GameObject model)
    {
        if (!resetEnabled || model == null) return;

        int changed = 0;
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (r == null) continue;
            // Only a marker on the renderer's own GameObject excludes it; markers on a parent are
            // not seen.
            if (r.GetComponent<PaintSurfaceExclude>() != null) continue;

            // Edits the shared materials in place, so every other renderer using the same material
            // also turns to baseColor.
            Material[] mats = r.sharedMaterials;
            if (mats == null) continue;
            for (int m = 0; m < mats.Length; m++)
            {
                Material mat = mats[m];
                if (mat == null) continue;
                if (SetBaseColor(mat, baseColor)) changed++;
            }
        }

        if (logChanges)
            Debug.Log("[MeshBaseColorReset] set base color " + baseColor + " on " + changed + " material(s).");
    }

    private static bool SetBaseColor(Material mat, Color value)
    {
        bool any = false;
        // Both properties are set when present, so the result holds for shaders that read either
        // name.
        if (mat.HasProperty(BaseColorId)) { mat.SetColor(BaseColorId, value); any = true; }
        if (mat.HasProperty(ColorId)) { mat.SetColor(ColorId, value); any = true; }
        return any;
    }
}
