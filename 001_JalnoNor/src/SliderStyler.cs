/*
 * Adds an accent-coloured fill bar inside the tracker of each Slider and SliderInt under a
 * UIDocument and keeps its width in step with the slider's value. Initialize stores the document,
 * looks up a theme if none is set, runs one Refresh, then has the root's scheduler repeat Refresh
 * every refreshInterval seconds. Each Refresh styles newly found sliders once, registering their
 * callbacks and recording them in two sets, and only recomputes the fill for sliders already
 * recorded. After each pass, sliders no longer attached to a panel are dropped from the sets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class SliderStyler : MonoBehaviour
{
    public UIThemeController theme;
    private UIDocument uiDocument;
    /// <summary>
    /// Seconds between refresh passes; Initialize converts it to milliseconds, so 0.5 becomes 500.
    /// </summary>
    public float refreshInterval = 0.5f;
    /// <summary>
    /// Records sliders whose callbacks are already registered, so repeated passes don't register
    /// them again.
    /// </summary>
    private readonly HashSet<Slider> styled = new HashSet<Slider>();
    private readonly HashSet<SliderInt> styledInt = new HashSet<SliderInt>();

    private const float ThumbWidth = 13f;

    public void Initialize(UIDocument uiDoc)
    {
        uiDocument = uiDoc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Refresh();

        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        // With no root, nothing is scheduled and only the single pass above runs.
        root?.schedule.Execute(Refresh).Every((long)(refreshInterval * 1000));
    }

    public void Refresh()
    {
        if (uiDocument == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        if (root == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        root.Query<Slider>().ForEach(StyleSlider);
        root.Query<SliderInt>().ForEach(StyleSliderInt);

        // Drops sliders detached from the UI so the sets don't keep removed elements.
        styled.RemoveWhere(s => s == null || s.panel == null);
        styledInt.RemoveWhere(s => s == null || s.panel == null);
    }

    private void StyleSlider(Slider slider)
    {
        if (slider == null) return;
        // Sliders with these classes, or inside a Scroller, are left unstyled.
        if (slider.ClassListContains("ref-window-opacity")) return;
        if (slider.GetFirstAncestorOfType<Scroller>() != null) return;
        if (slider.ClassListContains("vp-brush-slider")) return;

        if (styled.Contains(slider))
        {
            UpdateFill(slider);
            return;
        }

        // A slider without a tracker isn't recorded, so the next pass tries it again.
        if (!InjectFill(slider)) return;
        styled.Add(slider);

        slider.RegisterValueChangedCallback(_ => UpdateFill(slider));
        slider.RegisterCallback<GeometryChangedEvent>(_ => UpdateFill(slider));
        UpdateFill(slider);
    }

    private void StyleSliderInt(SliderInt slider)
    {
        if (slider == null) return;
        if (slider.GetFirstAncestorOfType<Scroller>() != null) return;
        if (slider.ClassListContains("vp-brush-slider")) return;

        if (styledInt.Contains(slider))
        {
            UpdateFillInt(slider);
            return;
        }
        if (!InjectFill(slider)) return;
        styledInt.Add(slider);

        slider.RegisterValueChangedCallback(_ => UpdateFillInt(slider));
        slider.RegisterCallback<GeometryChangedEvent>(_ => UpdateFillInt(slider));
        UpdateFillInt(slider);
    }

    private bool InjectFill(VisualElement slider)
    {
        VisualElement tracker = slider.Q(null, "unity-base-slider__tracker");
        if (tracker == null) return false;

        // An existing fill is found by name and reused, so repeated injection doesn't add a second
        // child.
        VisualElement fill = slider.Q("slider-fill");
        if (fill == null)
        {
            fill = new VisualElement();
            fill.name = "slider-fill";
            // Ignoring picking lets pointer input reach the tracker under the fill.
            fill.pickingMode = PickingMode.Ignore;
            fill.AddToClassList("slider-fill");
            fill.AddToClassList("accent-bg");
            tracker.Add(fill);
        }

        // Tint the fill and the dragger border with the same accent.
        if (theme != null)
        {
            fill.style.backgroundColor = theme.GetAccent();
            VisualElement dragger = slider.Q(null, "unity-base-slider__dragger");
            if (dragger != null) theme.SetAccentBorder(dragger, true);
        }
        return true;
    }

    private void UpdateFillInt(SliderInt slider)
    {
        if (slider == null) return;
        float low = slider.lowValue;
        float high = slider.highValue;
        // Maps the value into 0..1; low 0, high 10, value 5 gives 0.5, and an empty or inverted
        // range gives 0.
        float t = high > low ? Mathf.Clamp01((slider.value - low) / (high - low)) : 0f;
        ApplyFill(slider, t);
    }

    private void UpdateFill(Slider slider)
    {
        if (slider == null) return;
        float low = slider.lowValue;
        float high = slider.highValue;
        float t = high > low ? Mathf.Clamp01((slider.value - low) / (high - low)) : 0f;
        ApplyFill(slider, t);
    }

    // The fill reaches the thumb centre: half a thumb plus the travelled distance,
    //   fillWidth = 6.5 + t * (trackerWidth - 13).
    private void ApplyFill(VisualElement slider, float t)
    {
        VisualElement fill = slider.Q("slider-fill");
        if (fill == null) return;

        VisualElement tracker = slider.Q(null, "unity-base-slider__tracker");
        float trackerW = tracker != null ? tracker.resolvedStyle.width : 0f;
        // Before layout the width can be NaN; a percentage width is used until a real width
        // exists.
        if (float.IsNaN(trackerW) || trackerW <= ThumbWidth)
        {
            fill.style.width = Length.Percent(t * 100f);
            return;
        }
        // With a 113px tracker and t = 0.5, width = 6.5 + 0.5 × 100 = 56.5.
        float width = 6.5f + t * (trackerW - ThumbWidth);
        fill.style.width = Mathf.Clamp(width, 0f, trackerW);
    }
}
