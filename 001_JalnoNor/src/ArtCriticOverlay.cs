using System;
using UnityEngine;
using UnityEngine.UIElements;

// ==========================================================================
//  ArtCriticOverlay
// ==========================================================================
//  Shows an inspection image over the viewport: the captured snapshot run
//  through the ArtCriticView shader in the chosen view (value map, isolate,
//  contrast, edges, squint, grayscale, range expander).
// ==========================================================================
public class ArtCriticOverlay : MonoBehaviour
{
    // ---- entry points ----------------------------------------------------
    public UIDocument uiDocument;
    public ArtCriticCapture capture;

    // ---- the current state -------------------------------------------------
    public ArtCriticView view = ArtCriticView.Off;

    /// <summary>Use the albedo snapshot instead of the lit one, where it exists.</summary>
    public bool showAlbedo;
    public bool perceptual = true;

    public float isoLow = 0.45f;
    public float isoHigh = 0.55f;
    public float isoDim = 1f;
    public int levels = 3;
    /// <summary>The squint test's downscaled long edge, px.</summary>
    public int squintLongEdge = 48;
    public float radius = 3f;

    /// <summary>How far the range expander has run: 0 off, 1 full.</summary>
    public float expandAmount = 1f;

    /// <summary>Measured 5th percentile of value, as a fraction of 0..1.</summary>
    public float p05 = 0.2f;

    /// <summary>Measured 95th percentile of value, as a fraction of 0..1.</summary>
    public float p95 = 0.8f;

    public Color backdrop = new Color(0.086f, 0.086f, 0.106f, 1f);

    /// <summary>
    /// Whether Isolate is auto-sweeping.
    /// </summary>
    public bool animating;

    public float animateSeconds = 6f;
    public float animateBandWidth = 0.1f;

    public event Action<float, float> OnBandChanged;

    /// <summary>Raised when the view changes.</summary>
    public event Action<ArtCriticView> OnViewChanged;

    VisualElement host;
    Image image;
    Material material;
    Texture2D rampTex;
    Texture2D heatTex;
    RenderTexture displayRT;
    RenderTexture squintRT;
    float animateT;

    /// <summary>True while the overlay is on screen.</summary>
    public bool IsShowing
    {
        // Checks the actual display state as well, since Redraw can leave the view on but the
        // image hidden when there is no source or no shader.
        get { return view != ArtCriticView.Off && image != null && image.style.display == DisplayStyle.Flex; }
    }

    /// <summary>
    /// Bind to the document and create the overlay image, once.
    /// A second Initialize returns early, keeping the overlay, its material
    /// and its textures alive.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        VisualElement root = doc != null ? doc.rootVisualElement : null;
        if (root == null) return;
        // Root is checked before image, so a call with a document that is not ready yet can be
        // retried later.
        if (image != null) return;

        // The viewport overlay layer if the document has one, else the app
        // root, else the document root.
        host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        image = new Image();
        image.name = "art-critic-overlay";
        // Ignoring picking lets clicks pass through to the viewport underneath.
        image.pickingMode = PickingMode.Ignore;
        image.scaleMode = ScaleMode.StretchToFill;
        image.style.position = Position.Absolute;
        image.style.left = 0;
        image.style.top = 0;
        image.style.right = 0;
        image.style.bottom = 0;
        image.style.display = DisplayStyle.None;
        host.Add(image);

        rampTex = ArtCriticValueRamp.BuildRampTexture();
        heatTex = ArtCriticHeatRamp.BuildHeatTexture();
    }

    void OnDestroy()
    {
        if (material != null) Destroy(material);
        if (rampTex != null) Destroy(rampTex);
        if (heatTex != null) Destroy(heatTex);
        ReleaseRT(ref displayRT);
        ReleaseRT(ref squintRT);
    }

    // ---- view switching -------------------------------------------------
    /// <summary>Switch views. Leaving Isolate stops any sweep with it.</summary>
    public void SetView(ArtCriticView v)
    {
        if (view == v) return;
        view = v;
        // Keeps the Update sweep from rewriting the band while another view is showing.
        if (v != ArtCriticView.Isolate) animating = false;
        Redraw();
        if (OnViewChanged != null) OnViewChanged(v);
    }

    /// <summary>
    /// Hide the image, stopping any sweep. The other settings are kept.
    /// </summary>
    public void Hide()
    {
        SetView(ArtCriticView.Off);
        // SetView returns early when the view is already Off, so the image is hidden here directly
        // as well.
        if (image != null) image.style.display = DisplayStyle.None;
    }

    /// <summary>Use the albedo snapshot where available.</summary>
    public void SetSource(bool albedo)
    {
        if (showAlbedo == albedo) return;
        showAlbedo = albedo;
        Redraw();
    }

    public void SetBand(float low, float high)
    {
        // Accepts the two ends in either order and always stores low <= high.
        isoLow = Mathf.Clamp01(Mathf.Min(low, high));
        isoHigh = Mathf.Clamp01(Mathf.Max(low, high));
        Redraw();
    }

    public void SetLevels(int n)
    {
        levels = Mathf.Clamp(n, 2, 8);
        Redraw();
    }

    public void SetSquintLongEdge(int px)
    {
        squintLongEdge = Mathf.Clamp(px, 12, 256);
        Redraw();
    }

    public void SetExpandAmount(float amount)
    {
        expandAmount = Mathf.Clamp01(amount);
        Redraw();
    }

    /// <summary>Set the measured percentiles. Fractions of 0..1.</summary>
    public void SetMeasuredRange(float p05Value01, float p95Value01)
    {
        p05 = Mathf.Clamp01(p05Value01);
        p95 = Mathf.Clamp01(p95Value01);
        Redraw();
    }

    /// <summary>
    /// Start or stop the band sweeping up the ramp. Starting switches to
    /// Isolate and begins at the dark end.
    /// </summary>
    public void ToggleAnimate()
    {
        animating = !animating;
        if (animating)
        {
            SetView(ArtCriticView.Isolate);
            animateT = 0f;   // starts at the dark side
        }
        Redraw();
    }

    // ---- animation ------------------------------------------------------
    void Update()
    {
        if (!animating) return;
        if (view != ArtCriticView.Isolate) return;

        // Uses unscaled time so the sweep keeps running when timeScale is 0. The 0.5 s floor keeps
        // a zero or negative duration from dividing by zero.
        animateT += Time.unscaledDeltaTime / Mathf.Max(0.5f, animateSeconds);
        if (animateT > 1f) animateT -= 1f;

        float half = animateBandWidth * 0.5f;
        // The centre runs from -half to 1+half so the band enters and leaves the ramp completely.
        // Example: width 0.1 gives a centre running from -0.05 to 1.05.
        float mid = Mathf.Lerp(-half, 1f + half, animateT);
        isoLow = Mathf.Clamp01(mid - half);
        isoHigh = Mathf.Clamp01(mid + half);
        Redraw();

        if (OnBandChanged != null) OnBandChanged(isoLow, isoHigh);
    }

    // ---- rendering ------------------------------------------------------
    /// <summary>Rebuild the image from the current source and settings.</summary>
    public void Redraw()
    {
        if (image == null) return;

        Texture2D src = SourceShot();
        // The image is cleared so it does not keep pointing at a stale render texture.
        if (view == ArtCriticView.Off || src == null)
        {
            image.style.display = DisplayStyle.None;
            image.image = null;
            return;
        }

        if (!EnsureMaterial())
        {
            image.style.display = DisplayStyle.None;
            return;
        }

        EnsureDisplayRT(src.width, src.height);

        material.SetTexture("_Ramp", rampTex);
        material.SetTexture("_Heat", heatTex);
        // The shader's mode number is the enum's integer value, so reordering ArtCriticView
        // changes what each view draws.
        material.SetFloat("_Mode", (float)view);
        material.SetFloat("_Perceptual", perceptual ? 1f : 0f);
        material.SetFloat("_IsoLow", isoLow);
        material.SetFloat("_IsoHigh", isoHigh);
        material.SetFloat("_IsoDim", isoDim);
        material.SetFloat("_Levels", levels);
        material.SetFloat("_Radius", radius);

        material.SetFloat("_P05", p05);
        material.SetFloat("_P95", p95);
        material.SetFloat("_ExpandAmount", expandAmount);
        material.SetColor("_Backdrop", backdrop);

        if (view == ArtCriticView.Squint)
        {
            // Downscale to a small thumbnail first - the squint trick done
            // on the image.
            int longEdge = Mathf.Max(src.width, src.height);
            // Example: a 1920x1080 shot with a 48 px long edge gives f=0.025, so the thumbnail is
            // 48x27. The floor of 4 applies to very wide shots.
            float f = squintLongEdge / (float)Mathf.Max(1, longEdge);
            int sw = Mathf.Max(4, Mathf.RoundToInt(src.width * f));
            int sh = Mathf.Max(4, Mathf.RoundToInt(src.height * f));
            EnsureSquintRT(sw, sh);
            // The first blit only downsamples; the material runs on the second blit, which
            // upsamples back to display size with bilinear filtering.
            Graphics.Blit(src, squintRT);
            Graphics.Blit(squintRT, displayRT, material);
        }
        else
        {
            Graphics.Blit(src, displayRT, material);
        }

        image.image = displayRT;
        image.style.display = DisplayStyle.Flex;
    }

    Texture2D SourceShot()
    {
        if (capture == null) return null;
        // Falls back to the lit shot silently when there is no albedo shot, so showAlbedo can stay
        // true.
        if (showAlbedo && capture.albedoShot != null) return capture.albedoShot;
        return capture.litShot;
    }

    /// <summary>True if the albedo source is available to switch to.</summary>
    public bool HasAlbedo()
    {
        return capture != null && capture.albedoShot != null;
    }

    bool EnsureMaterial()
    {
        if (material != null) return true;
        Shader s = Shader.Find("Hidden/ELVOVEX/ArtCriticView");
        if (s == null)
        {
            Debug.LogError("[ArtCriticOverlay] Shader 'Hidden/ELVOVEX/ArtCriticView' not found. " +
                "Ensure Assets/Resources/Shaders/ArtCriticView.shader exists and is in " +
                "Project Settings > Graphics > Always Included Shaders.");
            return false;
        }
        material = new Material(s);
        // Not saved and not unloaded on scene change; it is freed only in OnDestroy.
        material.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    void EnsureDisplayRT(int w, int h)
    {
        // Recreated only when the size changes, so an unchanged snapshot reuses the same target
        // every frame of a sweep.
        if (displayRT != null && displayRT.width == w && displayRT.height == h) return;
        ReleaseRT(ref displayRT);
        displayRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        displayRT.name = "ArtCriticDisplay";
        displayRT.filterMode = FilterMode.Bilinear;
        displayRT.wrapMode = TextureWrapMode.Clamp;
        displayRT.Create();
    }

    void EnsureSquintRT(int w, int h)
    {
        if (squintRT != null && squintRT.width == w && squintRT.height == h) return;
        ReleaseRT(ref squintRT);
        squintRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        squintRT.name = "ArtCriticSquint";
        squintRT.filterMode = FilterMode.Bilinear;
        squintRT.wrapMode = TextureWrapMode.Clamp;
        squintRT.Create();
    }

    void ReleaseRT(ref RenderTexture rt)
    {
        if (rt == null) return;
        rt.Release();
        // Release frees the GPU memory and Destroy frees the object; the field is cleared so the
        // Ensure methods rebuild it.
        Destroy(rt);
        rt = null;
    }
}
