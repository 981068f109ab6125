using UnityEngine;
using XDPaint;
using XDPaint.Controllers;

/// <summary>
/// Briefly tints the selected submesh as a visual cursor — a camera-independent alternative to
/// drawing the paint cursor. Event-driven: Flash() on selection change, idle costs nothing.
/// </summary>
public class SelectedSubmeshHighlight : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SubmeshSelectionController selection;
    public UIThemeController theme;

    public float flashSeconds = 1.1f;
    public float peakAlpha = 0.38f;
    public Color fallbackColor = new Color(0.18f, 0.9f, 0.79f);
    /// <summary>Persisted preference; while false Flash() is a no-op and the cursor stays hidden.</summary>
    public bool flashEnabled = false;
    /// <summary>When true (modal Model window open) skip TintSubmesh so the viewport capture stays clean.</summary>
    public bool captureHidden = false;

    Material tintMaterial;
    /// <summary>
    /// -1 marks no flash in progress; Update does nothing until a non-negative index is set.
    /// </summary>
    int flashIndex = -1;
    float flashStart = -999f;
    MaterialPropertyBlock props;
    int pulseCount = 0;
    float pulseSeconds = 1f;
    public void Initialize()
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (selection != null) selection.OnSelectionChanged += OnSelectionChanged;
    }

    void OnDestroy()
    {
        if (selection != null) selection.OnSelectionChanged -= OnSelectionChanged;
        if (tintMaterial != null) Destroy(tintMaterial);
    }

    void OnSelectionChanged(int index)
    {
        Flash(index);
    }

    /// <summary>No-op while the cursor is turned off — nothing to show and nothing to time.</summary>
    public void Flash(int index)
    {
        if (!flashEnabled) return;
        if (index < 0) return;
        // A plain flash cancels any pulse run, since pulseCount > 0 selects pulse timing in
        // Update.
        pulseCount = 0;
        flashIndex = index;
        flashStart = Time.time;
    }

    /// <summary>
    /// Unlike Flash, this runs even when flashEnabled is false. At least one pulse and at least 0.1
    /// s, so the duration is never zero.
    /// </summary>
    public void FlashPulses(int index, int pulses, float seconds)
    {
        if (index < 0) return;
        pulseCount = Mathf.Max(1, pulses);
        pulseSeconds = Mathf.Max(0.1f, seconds);
        flashIndex = index;
        flashStart = Time.time;
    }

    /// <summary>True while modal Model window is open — pause cursor tint for Grab viewport capture.</summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
    }

    void Update()
    {
        if (captureHidden) return;
        // Nothing is drawn unless painting is active; the flash timer keeps running meanwhile and
        // can expire unseen.
        if (flashIndex < 0 || paintEngine == null || !paintEngine.isPainting) return;

        // Flash seconds are held to a 0.05 s minimum so t never divides by zero.
        float duration = pulseCount > 0 ? pulseSeconds : Mathf.Max(0.05f, flashSeconds);
        float t = (Time.time - flashStart) / duration;
        if (t >= 1f)
        {
            flashIndex = -1;
            pulseCount = 0;
            return;
        }

        Material mat = GetTintMaterial();
        if (mat == null) return;
        if (props == null) props = new MaterialPropertyBlock();

        Color accent = theme != null ? theme.GetAccentVivid() : fallbackColor;
        float alpha;
        if (pulseCount > 0)
        {
            // "N times over T seconds": sin half-arches with a hard zero between → N discrete strobes.
            float local = Mathf.Repeat(t * pulseCount, 1f);
            alpha = peakAlpha * Mathf.Sin(local * Mathf.PI);
        }
        else
        {
            // Default flash: one soft fade-out.
            alpha = peakAlpha * (1f - t);
        }
        Color tint = new Color(accent.r, accent.g, accent.b, alpha);

        // Graphics.DrawMesh only draws for the current frame, so it has to be issued again every
        // Update while the flash lasts.
        DrawTint(flashIndex, tint, mat);
    }

    void DrawTint(int positional, Color color, Material mat)
    {
        PaintManager pm = paintEngine.GetPaintManagerByIndex(positional);
        if (pm == null || pm.ObjectForPainting == null) return;

        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null) return;
        // Clamp so a SubMesh index beyond the posed mesh's count still draws a valid submesh.
        int sub = Mathf.Clamp(pm.SubMesh, 0, mesh.subMeshCount - 1);
        Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
        if (rend != null && !rend.enabled) return;

        // Both names are set because the shader may be any of the three fallbacks found in
        // GetTintMaterial.
        props.SetColor("_BaseColor", color);   // URP Unlit
        props.SetColor("_Color", color);       // built-in fallbacks
        Graphics.DrawMesh(mesh, pm.ObjectForPainting.transform.localToWorldMatrix, mat,
            pm.ObjectForPainting.layer, null, sub, props);
    }

    Material GetTintMaterial()
    {
        // Created once and cached; OnDestroy releases it.
        if (tintMaterial != null) return tintMaterial;
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        if (shader == null) return null;

        tintMaterial = new Material(shader);
        // Transparent surface so the tint blends over the painted mesh.
        if (tintMaterial.HasProperty("_Surface")) tintMaterial.SetFloat("_Surface", 1f);   // transparent
        if (tintMaterial.HasProperty("_Blend"))   tintMaterial.SetFloat("_Blend", 0f);
        if (tintMaterial.HasProperty("_SrcBlend")) tintMaterial.SetFloat("_SrcBlend", 5f); // SrcAlpha
        if (tintMaterial.HasProperty("_DstBlend")) tintMaterial.SetFloat("_DstBlend", 10f); // OneMinusSrcAlpha
        if (tintMaterial.HasProperty("_ZWrite"))   tintMaterial.SetFloat("_ZWrite", 0f);
        tintMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        tintMaterial.DisableKeyword("_ALPHATEST_ON");
        // Queue 3000 draws the tint in the transparent pass after the opaque painted mesh.
        tintMaterial.renderQueue = 3000;
        return tintMaterial;
    }
}
