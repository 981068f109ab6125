/*
 * Connects two sliders and a button to a MoistureDarkener. Slider changes are written straight
 * into its wetness and beadingPoint fields. The button starts its Run, which relays progress into
 * the bake dialog and sends the final message to the panel label and the status bar.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Wet Surface panel: a wetness slider, a beading slider and one button that runs
/// MoistureDarkener, with progress shown in the bake progress dialog.
/// </summary>
public class MoisturePanel : MonoBehaviour
{
    public MoistureDarkener darkener;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;

    private Slider wetnessSlider, beadingSlider;
    private Label wetnessValue, beadingValue;
    private Button goBtn;
    private Label status;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        // Without a darkener nothing is looked up or wired, so the sliders and button stay inert.
        if (darkener == null) return;

        var root = doc.rootVisualElement;
        wetnessSlider = root.Q<Slider>("moisture-wetness-slider");
        beadingSlider = root.Q<Slider>("moisture-beading-slider");
        wetnessValue = root.Q<Label>("moisture-wetness-value");
        beadingValue = root.Q<Label>("moisture-beading-value");
        goBtn = root.Q<Button>("moisture-go-btn");
        status = root.Q<Label>("moisture-status");

        if (wetnessSlider != null)
        {
            // The darkener is seeded with the slider's starting value before the callback is
            // registered, so a run made before any drag still uses what the UI shows.
            darkener.wetness = wetnessSlider.value;
            if (wetnessValue != null) wetnessValue.text = Percent(wetnessSlider.value);
            wetnessSlider.RegisterValueChangedCallback(evt =>
            {
                darkener.wetness = evt.newValue;
                if (wetnessValue != null) wetnessValue.text = Percent(evt.newValue);
            });
        }

        if (beadingSlider != null)
        {
            darkener.beadingPoint = beadingSlider.value;
            if (beadingValue != null) beadingValue.text = beadingSlider.value.ToString("0.00");
            beadingSlider.RegisterValueChangedCallback(evt =>
            {
                darkener.beadingPoint = evt.newValue;
                if (beadingValue != null) beadingValue.text = evt.newValue.ToString("0.00");
            });
        }

        if (goBtn != null) goBtn.clicked += Go;
    }

    public void Go()
    {
        if (darkener == null) return;

        // The label is saved before it changes to Wetting, so both the failure path and the
        // completion callback can put it back.
        string original = goBtn != null ? goBtn.text : "Wet Surface";
        if (bakeProgress != null) bakeProgress.Show("Wetting the surface", "Reading the Roughness channel and building the moisture layer.", null);
        if (goBtn != null) goBtn.text = "Wetting...";
        // A false return means the run did not start; this block then restores the button, hides
        // the dialog and reports lastFailure. When it does start, the completion callback does
        // that work instead, choosing lastReport or lastFailure by its ok flag.
        if (!darkener.Run(
            (p, detail) => { if (bakeProgress != null) bakeProgress.SetProgress(p, detail); },
            ok =>
            {
                if (goBtn != null) goBtn.text = original;
                string msg = ok ? darkener.lastReport : darkener.lastFailure;
                if (bakeProgress != null) bakeProgress.Finish(ok, msg);
                Report(msg);
            }))
        {
            if (goBtn != null) goBtn.text = original;
            if (bakeProgress != null) bakeProgress.Hide();
            Report(darkener.lastFailure);
        }
    }

    static string Percent(float v)
    {
        // Clamps before rounding: 0.456 shows 46%, and 1.3 shows 100%.
        return Mathf.RoundToInt(Mathf.Clamp01(v) * 100f) + "%";
    }

    void Report(string message)
    {
        // Empty messages are dropped, so an existing status text is left in place.
        if (string.IsNullOrEmpty(message)) return;
        if (status != null) status.text = message;
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
