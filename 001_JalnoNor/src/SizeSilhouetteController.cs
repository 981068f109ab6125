using UnityEngine;

/// <summary>
/// After an import, a person-sized stand-in beside the model, at the scale the model was authored
/// at, so its real size reads at a glance (a 1.75-unit person next to a model authored in metres).
/// It is never hit by paint rays (no collider), stays while the model is inspected, and fades out
/// a few seconds after painting starts.
/// </summary>
public class SizeSilhouetteController : MonoBehaviour
{
    [Tooltip("Height of the stand-in person, in authored model units (metres).")]
    public float personHeight = 1.75f;
    [Tooltip("Seconds the silhouette stays once painting starts, then fades for fadeSeconds.")]
    public float holdSeconds = 3f;
    public float fadeSeconds = 1f;
    public Color color = new Color(0.55f, 0.62f, 0.7f, 0.6f);

    GameObject silhouette;
    Material material;
    float countdownStart = -1f;

    /// <summary>Places the stand-in to the model's right, scaled as the model was when it was normalised.</summary>
    public void Show(GameObject model, float importedHeight)
    {
        Clear();
        Bounds b;
        if (model == null || !(importedHeight > 0f) || !ModelPlacement.TryRendererBounds(model, out b)) return;
        float worldPerUnit = b.size.y / importedHeight;
        float h = personHeight * worldPerUnit;
        if (!(h > 0f)) return;

        silhouette = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        silhouette.name = "Size Silhouette";
        Collider c = silhouette.GetComponent<Collider>();
        if (c != null) Destroy(c);
        silhouette.transform.localScale = new Vector3(h * 0.25f, h * 0.5f, h * 0.25f);
        silhouette.transform.position = new Vector3(b.max.x + h * 0.4f, b.min.y + h * 0.5f, b.center.z);
        material = new Material(Shader.Find("Unlit/Transparent")) { name = "Size Silhouette" };
        material.color = color;
        silhouette.GetComponent<Renderer>().sharedMaterial = material;
        Debug.Log("[SizeSilhouette] " + personHeight + "-unit person shown at " + h.ToString("0.###") + " world units beside the model.");
    }

    /// <summary>Starts the hold-then-fade once painting begins.</summary>
    public void BeginCountdown()
    {
        if (silhouette != null && countdownStart < 0f) countdownStart = Time.unscaledTime;
    }

    void Update()
    {
        if (silhouette == null || countdownStart < 0f) return;
        float t = Time.unscaledTime - countdownStart - holdSeconds;
        if (t <= 0f) return;
        float a = 1f - t / Mathf.Max(0.01f, fadeSeconds);
        if (a <= 0f)
        {
            Clear();
            return;
        }
        Color c = color;
        c.a *= a;
        material.color = c;
    }

    void Clear()
    {
        countdownStart = -1f;
        if (silhouette != null) Destroy(silhouette);
        if (material != null) Destroy(material);
        silhouette = null;
        material = null;
    }

    void OnDestroy()
    {
        Clear();
    }
}
