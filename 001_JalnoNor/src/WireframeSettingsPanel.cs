using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Settings-panel row for the wireframe. Binds a segmented On/Off control to the WireframeOverlay's
// enabled state.

public class WireframeSettingsPanel : MonoBehaviour
{
    public WireframeOverlay overlay;
    public UIThemeController theme;

    private SegmentedControl seg;
    private bool wireOn;

    /// <summary>wireframeOverlay is the scene's overlay, or null when wireframe is disabled in the build.</summary>
    public void Initialize(UIDocument doc, WireframeOverlay wireframeOverlay)
    {
        // May be null. Every later use checks for null, so the row still builds but toggling does
        // nothing.
        overlay = wireframeOverlay;
        VisualElement root = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Always off at startup. Do not read the overlay here: an instance from a previous session could be
        // carrying isEnabled=true, and that must not deceive this control.
        wireOn = false;
        // Pushes the Off state into the overlay as well, so the overlay and the control agree from
        // the start.
        Apply(wireOn);

        VisualElement holder = root.Q<VisualElement>("wireframe-seg");
        // With no holder element in the layout, no control is built and no change listener is
        // registered.
        if (holder == null) return;

        seg = new SegmentedControl(theme);
        seg.onChange = v => Set(v == "on");
        holder.Add(seg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "on",  label = "On"  },
            new SegmentedControl.Option { value = "off", label = "Off" },
        }, wireOn ? "on" : "off"));

        // Re-seat the control whenever something else changes the overlay, eg a project load.
        if (overlay != null) overlay.OnEnabledChanged += OnExternalChange;
    }

    private void OnDestroy()
    {
        if (overlay != null) overlay.OnEnabledChanged -= OnExternalChange;
    }

    /// <summary>
    /// Only reseats the control and never calls Apply, so an external change is not echoed back to
    /// the overlay.
    /// </summary>
    private void OnExternalChange(bool on)
    {
        // Assumes SetValue does not raise onChange again; if it did, Set would call RequestEnable
        // with the same value.
        wireOn = on;
        if (seg != null) seg.SetValue(on ? "on" : "off");
    }

    private void Set(bool on)
    {
        wireOn = on;
        Apply(on);
    }

    private void Apply(bool on)
    {
        if (overlay != null) overlay.RequestEnable(on);
    }
}
