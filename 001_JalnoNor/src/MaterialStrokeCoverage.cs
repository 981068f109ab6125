using UnityEngine;

/// <summary>
/// Full-coverage settings for the MATERIAL brush: the cut value, the soft band
/// under it and the shader flag that switches the hardened coverage on.
/// With the flag off the material shaders reduce to their plain texture reads.
/// </summary>
public class MaterialStrokeCoverage : MonoBehaviour
{
    /// <summary>Feature on/off.</summary>
    public bool hardenEnabled = true;

    /// <summary>Mask value where the cut sits: pixels written at or above
    /// this are covered, below it pass through.</summary>
    [Range(0.05f, 0.95f)]
    public float cut = 0.5f;

    /// <summary>Optional soft band under the cut (0 = hard edge).</summary>
    [Range(0f, 0.5f)]
    public float feather = 0.03f;

    /// <summary>
    /// Clamp guards against values set outside the inspector range; the cut is kept within 0..1.
    /// </summary>
    public float CutValue() { return Mathf.Clamp01(cut); }
    public float FeatherValue() { return Mathf.Clamp(feather, 0f, 0.5f); }
    /// <summary>
    /// Returned as a float so it can be passed straight to a shader property.
    /// </summary>
    public float ShaderFlag() { return hardenEnabled ? 1f : 0f; }
}
