using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Resolution switch (Meshes tab): a segmented control with Source + 1K/2K/4K. Each pick
// is applied to the paint engine and saved to preferences; when the paint surface comes
// up the choice is reset to Source.
public class ResolutionPanel : MonoBehaviour
{
    // Painting engine; its OnPaintReady is where the Source default is seeded.
    public PaintEngine paintEngine;
    public UIThemeController theme;

    // The segmented notch list. 0 = "Source" (native texture resolution), then 1K/2K/4K.
    private SegmentedControl seg;

    // Bind the notch list; seed Source when the paint surface comes up.
    public void Initialize(UnityEngine.UIElements.UIDocument doc, PaintEngine engine)
    {
        paintEngine = engine;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = doc != null ? doc.rootVisualElement : null;
        VisualElement singleTrack = root != null ? root.Q("res-seg") : null;
        if (singleTrack != null)
        {
            // With no engine, the control starts on Src (0).
            int initialRes = paintEngine != null ? paintEngine.paintResolutionOverride : 0;
            seg = new SegmentedControl(theme);
            // Option values are numeric strings, so int.Parse gets "0", "1024", "2048" or "4096".
            seg.onChange = v => { SetResolution(int.Parse(v)); };
            singleTrack.Add(seg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option{ value = "0",    label = "Src" },
                new SegmentedControl.Option{ value = "1024", label = "1K" },
                new SegmentedControl.Option{ value = "2048", label = "2K" },
                new SegmentedControl.Option{ value = "4096", label = "4K" },
            }, initialRes.ToString()));
        }

        // Unsubscribed in OnDestroy so a destroyed panel does not keep receiving OnPaintReady.
        if (paintEngine != null)
            paintEngine.OnPaintReady += HandlePaintReady;
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
            paintEngine.OnPaintReady -= HandlePaintReady;
    }

    /// <summary>
    /// Each time the paint surface comes up, the choice returns to Source, replacing whatever was
    /// picked or saved before.
    /// </summary>
    private void HandlePaintReady()
    {
        // Seed 0 = "Source" the moment the paint surface comes up.
        SetResolution(0);
        // Keep the notch list in step with the seeded value.
        if (seg != null) seg.SetValue("0");
    }

    // Sets the working resolution on the paint engine and saves it to preferences.
    public void SetResolution(int resolution)
    {
        // The preference is saved even when no engine is bound.
        if (paintEngine != null)
            paintEngine.paintResolutionOverride = resolution;
        UserPreferences.SavePaintResolution(resolution);
    }
}
