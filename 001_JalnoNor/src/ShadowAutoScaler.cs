/*
 * Fits global shadow settings and a directional light to the size of each loaded model. Initialize
 * must be called to subscribe to the importer's load event, and OnDestroy unsubscribes. On each
 * load, the bounds of all child renderers are merged and their diagonal drives the shadow distance
 * and the light's near plane.
 */
using UnityEngine;

public class ShadowAutoScaler : MonoBehaviour
{
    public ModelImporter modelImporter;
    public Light targetLight;

    public float distanceMultiplier = 8f;
    public float minShadowDistance = 2f;
    public float maxShadowDistance = 1000f;
    public int cascadeCount = 2;
    public bool useCloseFit = true;

    public float lightShadowBias = 0.02f;
    public float lightNormalBias = 0.3f;
    public float nearPlaneMultiplier = 0.1f;

    public float lastModelSize;

    public void Initialize(ModelImporter importer)
    {
        modelImporter = importer;
        modelImporter.OnModelLoaded += HandleModelLoaded;
    }

    void OnDestroy()
    {
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= HandleModelLoaded;
    }

    void HandleModelLoaded(GameObject model)
    {
        var renderers = model.GetComponentsInChildren<Renderer>();
        // A model with no renderers, or with near-zero bounds, leaves every setting unchanged.
        if (renderers.Length == 0) return;

        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);

        // The bounds diagonal serves as the model size.
        float size = bounds.size.magnitude;
        if (size <= 0.0001f) return;

        lastModelSize = size;

        // Example: size 5 gives 40, which lies within 2..1000; a size of 200 gives 1600, which is
        // clamped to 1000.
        QualitySettings.shadowDistance = Mathf.Clamp(size * distanceMultiplier, minShadowDistance, maxShadowDistance);
        QualitySettings.shadowCascades = Mathf.Clamp(cascadeCount, 1, 4);
        QualitySettings.shadowProjection = useCloseFit ? ShadowProjection.CloseFit : ShadowProjection.StableFit;

        if (targetLight == null)
            targetLight = FindDirectionalLight();

        if (targetLight != null)
        {
            targetLight.shadowBias = lightShadowBias;
            targetLight.shadowNormalBias = lightNormalBias;
            // Example: size 5 gives 0.5, while size 0.5 gives 0.05, which is raised to the 0.1
            // floor.
            targetLight.shadowNearPlane = Mathf.Max(0.1f, size * nearPlaneMultiplier);
        }

        Debug.Log($"[ShadowAutoScaler] Model size {size:F2}m -> shadowDistance {QualitySettings.shadowDistance:F1}m");
    }

    /// <summary>
    /// Returns the first directional light FindObjectsOfType yields; when several exist, the one
    /// picked depends on that order.
    /// </summary>
    Light FindDirectionalLight()
    {
        foreach (var l in FindObjectsOfType<Light>())
        {
            if (l.type == LightType.Directional)
                return l;
        }
        return null;
    }
}
