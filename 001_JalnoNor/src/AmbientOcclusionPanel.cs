/*
 * Connects four ambient-occlusion sliders, a bake button and a region button, found by name in a
 * UI document, to a baker and a layer manager. Initialize restores each slider from
 * UserPreferences, using the baker's current value as the default. It then applies that value once
 * so the baker, the value label and the saved preference agree from the start; later slider
 * changes go through the same Apply methods. Baking targets the layer returned by EnsureAOLayer.
 * It runs asynchronously with a progress dialog when one is assigned, and otherwise as a coroutine
 * that calls the synchronous bake. The baking flag blocks repeated clicks while either path is
 * running.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires the Ambient Occlusion panel's sliders/button to an
/// <see cref="AmbientOcclusionBaker"/> / <see cref="LayerManager"/>. Radius maps to
/// <see cref="AmbientOcclusionBaker.autoRadiusFraction"/>, Strength to
/// <see cref="AmbientOcclusionBaker.occlusionStrength"/>, Falloff to
/// <see cref="AmbientOcclusionBaker.falloffPower"/>. Supersample maps 1..4 to
/// <see cref="AmbientOcclusionBaker.supersample"/>.
/// </summary>
public class AmbientOcclusionPanel : MonoBehaviour
{
    public AmbientOcclusionBaker aoBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public BakeRegionWindow bakeRegionWindow;

    Slider reachSlider;
    Label reachValue;
    Slider strengthSlider;
    Label strengthValue;
    Slider falloffSlider;
    Label falloffValue;
    Slider superSlider;
    Label superValue;
    Button bakeButton;
    Button regionButton;
    /// <summary>
    /// Set for the whole bake on both paths and cleared when the bake finishes; BakeNow refuses to
    /// start while it is true.
    /// </summary>
    bool baking;

    public void Initialize(UIDocument doc, AmbientOcclusionBaker baker, LayerManager layers)
    {
        aoBaker = baker;
        layerManager = layers;
        // Without a document nothing is wired, although the baker and the layer manager are still
        // stored.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;

        reachSlider = root.Q<Slider>("ao-reach-slider");
        reachValue = root.Q<Label>("ao-reach-value");
        strengthSlider = root.Q<Slider>("ao-strength-slider");
        strengthValue = root.Q<Label>("ao-strength-value");
        falloffSlider = root.Q<Slider>("ao-falloff-slider");
        falloffValue = root.Q<Label>("ao-falloff-value");
        superSlider = root.Q<Slider>("ao-super-slider");
        superValue = root.Q<Label>("ao-super-value");
        bakeButton = root.Q<Button>("ao-bake-btn");
        regionButton = root.Q<Button>("ao-region-btn");

        if (reachSlider != null)
        {
            // The saved value wins. The baker's own value, or 0.2 when there is no baker, is only
            // the default for a first run.
            float v = UserPreferences.GetAOReach(aoBaker != null ? aoBaker.autoRadiusFraction : 0.2f);
            // Setting the value without notifying and then calling ApplyReach directly applies it
            // exactly once.
            reachSlider.SetValueWithoutNotify(v);
            reachSlider.RegisterValueChangedCallback(e => ApplyReach(e.newValue));
            ApplyReach(v);
        }
        if (strengthSlider != null)
        {
            float v = UserPreferences.GetAOStrength(aoBaker != null ? aoBaker.occlusionStrength : 1f);
            strengthSlider.SetValueWithoutNotify(v);
            strengthSlider.RegisterValueChangedCallback(e => ApplyStrength(e.newValue));
            ApplyStrength(v);
        }
        if (falloffSlider != null)
        {
            float v = UserPreferences.GetAOFalloff(aoBaker != null ? aoBaker.falloffPower : 1.5f);
            falloffSlider.SetValueWithoutNotify(v);
            falloffSlider.RegisterValueChangedCallback(e => ApplyFalloff(e.newValue));
            ApplyFalloff(v);
        }
        if (superSlider != null)
        {
            // Read as an int but held by a float slider; ApplySupersample rounds and clamps it.
            int v = UserPreferences.GetAOSupersample(aoBaker != null ? aoBaker.supersample : 1);
            superSlider.SetValueWithoutNotify(v);
            superSlider.RegisterValueChangedCallback(e => ApplySupersample(e.newValue));
            ApplySupersample(v);
        }
        if (bakeButton != null)
            bakeButton.clicked += BakeNow;
        if (regionButton != null)
            regionButton.clicked += () =>
            {
                if (bakeRegionWindow != null) bakeRegionWindow.Toggle();
            };
    }

    /// <summary>Reach slider: maps directly to AO ray reach (fraction of the model's
    /// longest bounding-box edge). Stored as a raw fraction, not a remapped curve —
    /// the slider already spans a usable range on its own.</summary>
    void ApplyReach(float v)
    {
        if (aoBaker != null) aoBaker.autoRadiusFraction = v;
        // The label shows a percentage, so 0.2 gives "20%".
        if (reachValue != null) reachValue.text = Mathf.RoundToInt(v * 100f) + "%";
        UserPreferences.SaveAOReach(v);
    }

    void ApplyStrength(float v)
    {
        if (aoBaker != null) aoBaker.occlusionStrength = v;
        // One decimal followed by x, so 1.5 gives "1.5x".
        if (strengthValue != null) strengthValue.text = v.ToString("0.0") + "x";
        UserPreferences.SaveAOStrength(v);
    }

    void ApplyFalloff(float v)
    {
        if (aoBaker != null) aoBaker.falloffPower = v;
        if (falloffValue != null) falloffValue.text = v.ToString("0.0");
        UserPreferences.SaveAOFalloff(v);
    }

    void ApplySupersample(float raw)
    {
        // Float slider values are rounded to whole steps and clamped to 1..4, so 2.6 gives 3 and 7
        // gives 4.
        int n = Mathf.Clamp(Mathf.RoundToInt(raw), 1, 4);
        // Snaps the slider handle onto the integer without firing this callback again, so the
        // slider matches the stored step.
        if (superSlider != null && !Mathf.Approximately(superSlider.value, n))
            superSlider.SetValueWithoutNotify(n);
        if (aoBaker != null) aoBaker.supersample = n;
        if (superValue != null) superValue.text = SupersampleName(n);
        UserPreferences.SaveAOSupersample(n);
    }

    /// <summary>Human label for the supersample setting — 1..4 are jargon; 4 tiers
    /// match a "fast / fine / finer / finest" framing without the ×N maths.</summary>
    public static string SupersampleName(int n)
    {
        // Anything below 2 reads Fast and anything above 3 reads Finest, so out-of-range values
        // still get a label.
        if (n <= 1) return "Fast";
        if (n == 2) return "Fine";
        if (n == 3) return "Finer";
        return "Finest";
    }

    void BakeNow()
    {
        // Ignored while this panel is already baking, or when the baker or the layer manager is
        // missing.
        if (baking || aoBaker == null || layerManager == null) return;
        if (aoBaker.isBaking) return;   // still async-baking — ignore re-clicks
        // A negative index means no AO layer could be made; the status text reports this as no
        // model being loaded.
        int index = aoBaker.EnsureAOLayer();
        if (index < 0)
        {
            if (statusBar != null) statusBar.SetStatus("Load a model before baking AO.");
            return;
        }

        // No progress dialog placed in the scene: fall back to the in-place coroutine.
        if (bakeProgress == null)
        {
            StartCoroutine(BakeRoutine(index));
            return;
        }

        baking = true;
        // The current label is kept so the button can be restored afterwards, with "Bake AO" used
        // when there is no button.
        string origLabel = bakeButton != null ? bakeButton.text : "Bake AO";
        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }
        if (statusBar != null) statusBar.SetStatus("Baking AO...");

        bakeProgress.Show("Baking Ambient Occlusion",
            "Casting occlusion rays from every textured point on the model. Large models can take a while - you can cancel any time.",
            () => aoBaker.RequestCancel());

        aoBaker.StartBakeAOIntoLayer(index,
            (p, detail) => bakeProgress.SetProgress(p, detail),
            ok =>
            {
                if (bakeButton != null)
                {
                    bakeButton.text = origLabel;
                    bakeButton.SetEnabled(true);
                }
                string finalMsg = ok ? "AO baked into the Ambient Occlusion layer."
                    : aoBaker.lastBakeCancelled ? "AO bake cancelled."
                    : "AO bake failed (no paintable model?).";
                bakeProgress.Finish(ok, finalMsg);
                if (statusBar != null) statusBar.SetStatus(finalMsg);
                baking = false;
            });
    }

    IEnumerator BakeRoutine(int index)
    {
        // Same setup as the async path, but with no dialog and no way to cancel.
        baking = true;
        string origLabel = bakeButton != null ? bakeButton.text : "Bake AO";
        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }
        if (statusBar != null) statusBar.SetStatus("Baking AO...");

        // Yield a couple of frames so the "Baking..." state actually renders
        // before the (synchronous) bake blocks the main thread.
        yield return null;
        yield return null;

        // Blocks the main thread until the bake returns.
        bool ok = aoBaker.BakeAOIntoLayer(index);

        if (bakeButton != null)
        {
            bakeButton.text = origLabel;
            bakeButton.SetEnabled(true);
        }
        if (statusBar != null)
            statusBar.SetStatus(ok ? "AO baked into the Ambient Occlusion layer."
                                     : "AO bake failed (no paintable model?).");
        baking = false;
    }
}
