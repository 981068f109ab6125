using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Up to `maxSwatches` colors sampled from the painted pixels and added to
// favorites as Auto entries. Only the Auto group is regenerated per run.
public class AutoSwatchController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ColorFavoritesController favorites;

    public int maxSwatches = 8;
    public const string ButtonName = "color-autoswatch-btn";

    // Flat red for the refusal border flash, matching HiddenLayerReveal.RefusalRed.
    public static readonly Color RefusalRed = HiddenLayerReveal.RefusalRed;
    public float flashSeconds = 0.55f;
    public float refuseCooldown = 1f; // spam guard for the empty-result flash

    public Button button;
    Coroutine flashRoutine;
    /// <summary>
    /// Far in the past, so the first refusal always passes the cooldown check.
    /// </summary>
    float lastRefuseTime = -999f;

    public void Initialize(UIDocument uiDoc)
    {
        if (uiDoc == null)
        {
            Debug.LogWarning("[AutoSwatchController] uiDoc is null.");
            return;
        }
        var root = uiDoc.rootVisualElement;
        if (root == null)
        {
            Debug.LogWarning("[AutoSwatchController] no rootVisualElement.");
            return;
        }

        // Bind returns true when the button is found or already bound; otherwise one deferred
        // retry is scheduled.
        if (Bind(root)) return;

        // Content may not be cloned yet. Rebind on the next scheduler tick.
        root.schedule.Execute(() => Bind(root));
    }

    bool Bind(VisualElement root)
    {
        // Already bound: returning early keeps Generate from being subscribed twice to the click.
        if (button != null) return true;

        button = root.Q<Button>(ButtonName);
        if (button == null) return false;

        // A refused generate pulses the button's border red.
        button.clicked += Generate;
        return true;
    }

    public void Generate()
    {
        if (favorites == null)
        {
            Refuse();
            return;
        }

        var samples = AutoSwatchSampler.Sample(paintEngine, layerManager, maxSwatches);
        if (samples == null || samples.Count == 0)
        {
            Refuse();
            return;
        }

        // Cleared only after a non-empty sample, so a refused run leaves the previous Auto
        // swatches in place.
        favorites.ClearAuto();
        for (int i = 0; i < samples.Count; i++)
            favorites.AddAuto(samples[i]);
    }

    // Empty/unusable sample → short red border flash, no other action. Cooldown
    // stops repeated clicks from restarting the fade.
    public void Refuse()
    {
        if (button == null) return;
        // Refusals within refuseCooldown of the last accepted one are ignored; with the default 1
        // second, a click 0.4 s later does nothing.
        if (Time.unscaledTime - lastRefuseTime < refuseCooldown) return;
        lastRefuseTime = Time.unscaledTime;

        // A running flash is stopped and its styles reset before restarting, so two coroutines
        // never write the button style at once.
        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
            RestoreButton();
        }
        flashRoutine = StartCoroutine(FlashRoutine());
    }

    // A cosine 0..1..0 over flashSeconds (fades in to full red, then back out).
    // Unscaled time so a paused game still advances.
    IEnumerator FlashRoutine()
    {
        float t = 0f;
        while (t < flashSeconds)
        {
            // With the default 0.55 s, t = 0 gives a = 0, t = 0.275 gives a = 1, and a falls back
            // toward 0 as t nears 0.55.
            float cos = Mathf.Cos(t / flashSeconds * 2f * Mathf.PI);
            float a = 0.5f - 0.5f * cos;
            ApplyFlash(a);
            t += Time.unscaledDeltaTime;
            yield return null;
        }
        RestoreButton();
        flashRoutine = null;
    }

    void ApplyFlash(float a)
    {
        if (button == null) return;
        var red = new Color(RefusalRed.r, RefusalRed.g, RefusalRed.b, a);
        var redText = new Color(RefusalRed.r, RefusalRed.g, RefusalRed.b, Mathf.Max(a, 0f));
        var s = button.style;
        s.borderTopColor    = red;
        s.borderBottomColor = red;
        s.borderLeftColor   = red;
        s.borderRightColor  = red;
        // Only override the text color once visible, so the resting color is undisturbed.
        if (a > 0.02f) s.color = redText;
        else s.color = StyleKeyword.Null;
    }

    void RestoreButton()
    {
        if (button == null) return;
        var s = button.style;
        s.borderTopColor = StyleKeyword.Null;
        s.borderBottomColor = StyleKeyword.Null;
        s.borderLeftColor = StyleKeyword.Null;
        s.borderRightColor = StyleKeyword.Null;
        s.color = StyleKeyword.Null;
    }

    void OnDisable()
    {
        // Stopping here keeps a half-finished flash from leaving the button red after the
        // component is disabled.
        if (flashRoutine != null) { StopCoroutine(flashRoutine); flashRoutine = null; }
        RestoreButton();
    }
}
