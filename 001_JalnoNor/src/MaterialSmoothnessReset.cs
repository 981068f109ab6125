using UnityEngine;

/// <summary>
/// Neutralises the importer's preset metallic and smoothness on every material of a model, so
/// all models start from one matte, non-metal baseline before any paint.
/// </summary>
public class MaterialSmoothnessReset : MonoBehaviour
{
    [Tooltip("Smoothness every material is set to.")]
    public float smoothness = 0.5f;
    [Tooltip("Metallic every material is set to.")]
    public float metallic = 0f;

    static readonly int MetallicId = Shader.PropertyToID("_Metallic");
    static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
    static readonly int GlossinessId = Shader.PropertyToID("_Glossiness");

    public void ProcessModel(GameObject model)
    {
        if (model == null) return;
        int count = 0;
        foreach (Renderer rend in model.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material mat in rend.sharedMaterials)
            {
                if (mat == null) continue;
                if (mat.HasProperty(MetallicId)) mat.SetFloat(MetallicId, metallic);
                if (mat.HasProperty(SmoothnessId)) mat.SetFloat(SmoothnessId, smoothness);
                if (mat.HasProperty(GlossinessId)) mat.SetFloat(GlossinessId, smoothness);
                count++;
            }
        }
        Debug.Log("[MaterialSmoothnessReset] " + count + " material(s) set to metallic " + metallic + ", smoothness " + smoothness + ".");
    }
}
