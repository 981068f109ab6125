/*
 * Lets a UI Toolkit header edit six DirtBaker fields, saving each edit through UserPreferences and
 * asking DirtToolController to refresh its bar. Initialize must run first. It registers the panel
 * with the tool, finds the sliders and labels by name, attaches the change callbacks and then
 * pushes the baker's values in. SyncFromBaker is the route for programmatic updates: while it
 * writes, the syncing flag makes the callbacks return early. Labels are redrawn from the baker's
 * fields, not from the slider values.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Header panel for the crease-grime bake. Wires the DirtBaker's tuning knobs to
/// UI Toolkit sliders and keeps them in sync with DirtToolController's compact bar.
/// </summary>
public class GrimeSettingsPanel : MonoBehaviour
{
    [Header("References")]
    public DirtBaker dirtBaker;
    public DirtToolController dirtTool;

    // Sliders and their value labels.
    private Slider reachSlider, amountSlider, tightSlider, grungeSlider, grainSlider, edgeSlider;
    private Label reachValue, amountValue, tightValue, grungeValue, grainValue, edgeValue;
    /// <summary>
    /// Set only while SyncFromBaker writes the sliders, so that pushed values are not applied to
    /// the baker or saved.
    /// </summary>
    private bool syncing;

    /// <summary>
    /// Binds the panel UI.
    /// </summary>
    public void Initialize(UIDocument doc, DirtBaker baker, DirtToolController tool)
    {
        dirtBaker = baker;
        dirtTool = tool;
        // The back-reference is set before the early return, so the tool knows this panel even
        // when no UI can be bound.
        if (dirtTool != null)
            dirtTool.grimePanel = this;

        if (doc == null || doc.rootVisualElement == null || dirtBaker == null) return;
        VisualElement root = doc.rootVisualElement;

        reachSlider = root.Q<Slider>("grime-reach-slider");
        amountSlider = root.Q<Slider>("grime-amount-slider");
        tightSlider = root.Q<Slider>("grime-tight-slider");
        grungeSlider = root.Q<Slider>("grime-grunge-slider");
        grainSlider = root.Q<Slider>("grime-grain-slider");
        edgeSlider = root.Q<Slider>("grime-edge-slider");
        // The edge slider holds the convex limit minus 180, so its range of 5 to 90 maps to limits
        // of 185 to 270. For example, a slider value of 30 stores 210.
        if (edgeSlider != null) { edgeSlider.lowValue = 5f; edgeSlider.highValue = 90f; }

        reachValue = root.Q<Label>("grime-reach-value");
        amountValue = root.Q<Label>("grime-amount-value");
        tightValue = root.Q<Label>("grime-tight-value");
        grungeValue = root.Q<Label>("grime-grunge-value");
        grainValue = root.Q<Label>("grime-grain-value");
        edgeValue = root.Q<Label>("grime-edge-value");

        // Each lambda writes one baker field and saves the same value. Only reach and edge angle
        // also call MarkCavityDirty.
        Wire(reachSlider, v => { dirtBaker.reachFraction = v; UserPreferences.SaveDirtReach(v); if (dirtTool != null) dirtTool.MarkCavityDirty(); });
        Wire(amountSlider, v => { dirtBaker.amount = v; UserPreferences.SaveDirtAmount(v); });
        Wire(tightSlider, v => { dirtBaker.tightness = v; UserPreferences.SaveDirtTightness(v); });
        Wire(grungeSlider, v => { dirtBaker.grunge = v; UserPreferences.SaveDirtGrunge(v); });
        Wire(grainSlider, v => { dirtBaker.grainScale = v; UserPreferences.SaveDirtGrain(v); });
        Wire(edgeSlider, v => { dirtBaker.convexAngleLimit = 180f + v; UserPreferences.SaveDirtEdgeAngle(180f + v);
            if (dirtTool != null) dirtTool.MarkCavityDirty(); });

        // Runs after wiring so the sliders start at the baker's values rather than whatever the
        // document held.
        SyncFromBaker();
    }

    // Internal slider -> core DirtBaker property. Ignored while syncing so a programmatic
    // value push doesn't echo back into the baker.
    private void Wire(Slider s, System.Action<float> apply)
    {
        if (s == null) return;
        s.RegisterValueChangedCallback(evt =>
        {
            if (syncing) return;
            apply(evt.newValue);
            // Reflect panel edits into the compact bar so the two stay identical.
            if (dirtTool != null) dirtTool.SyncBarFromBaker();
            // Labels read back from the baker, so they show the value that was applied.
            RefreshLabels();
        });
    }

    /// <summary>Push the DirtBaker's current values into the panel sliders.</summary>
    public void SyncFromBaker()
    {
        if (dirtBaker == null) return;
        syncing = true;
        SetNoNotify(reachSlider, dirtBaker.reachFraction);
        SetNoNotify(amountSlider, dirtBaker.amount);
        SetNoNotify(tightSlider, dirtBaker.tightness);
        SetNoNotify(grungeSlider, dirtBaker.grunge);
        SetNoNotify(grainSlider, dirtBaker.grainScale);
        SetNoNotify(edgeSlider, dirtBaker.convexAngleLimit - 180f);
        syncing = false;
        RefreshLabels();
    }

    private static void SetNoNotify(Slider s, float v)
    {
        // Clamping changes only the slider, not the baker. A limit of 300 puts the edge slider at
        // 90, while its label reads 120.
        if (s != null) s.SetValueWithoutNotify(Mathf.Clamp(v, s.lowValue, s.highValue));
    }

    private void RefreshLabels()
    {
        if (dirtBaker == null) return;
        if (reachValue != null) reachValue.text = dirtBaker.reachFraction.ToString("0.00");
        if (amountValue != null) amountValue.text = dirtBaker.amount.ToString("0.00");
        if (tightValue != null) tightValue.text = dirtBaker.tightness.ToString("0.00");
        if (grungeValue != null) grungeValue.text = dirtBaker.grunge.ToString("0.00");
        if (grainValue != null) grainValue.text = dirtBaker.grainScale.ToString("0.00");
        // Rounded to a whole number, unlike the two-decimal labels above.
        if (edgeValue != null) edgeValue.text = Mathf.RoundToInt(dirtBaker.convexAngleLimit - 180f).ToString();
    }
}
