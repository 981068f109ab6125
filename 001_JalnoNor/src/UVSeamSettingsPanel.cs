/*
 * Connects an On/Off segmented control to a UV seam overlay and keeps the two in step. Initialize
 * switches the overlay off, builds the control inside the "uvseams-seg" element and subscribes to
 * the overlay's change event. User picks go through Set to the overlay, while overlay-driven
 * changes only move the control.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class UVSeamSettingsPanel : MonoBehaviour
{
    public UVSeamOverlay overlay;
    public UIThemeController theme;
    private SegmentedControl seg;
    private bool seamsOn;

    public void Initialize(UIDocument doc, UVSeamOverlay seamOverlay)
    {
        overlay = seamOverlay;
        var root = doc.rootVisualElement;

        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        // Seams default to off.
        seamsOn = false;
        // Runs before the host lookup, so seams are switched off even when the UI element is
        // missing.
        Apply(seamsOn);

        var host = root.Q("uvseams-seg");
        if (host == null) return;
        seg = new SegmentedControl(theme);
        seg.onChange = v => Set(v == "on");
        host.Add(seg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "on",  label = "On" },
            new SegmentedControl.Option { value = "off", label = "Off" }
        }, seamsOn ? "on" : "off"));

        // Reached only when the host exists; the early return above leaves the overlay
        // unsubscribed.
        if (overlay != null) overlay.OnEnabledChanged += OnExternalChange;
    }

    private void OnDestroy()
    {
        if (overlay != null) overlay.OnEnabledChanged -= OnExternalChange;
    }

    private void OnExternalChange(bool on)
    {
        seamsOn = on;
        if (seg != null) seg.SetValue(on ? "on" : "off");
    }

    private void Set(bool on)
    {
        seamsOn = on;
        Apply(on);
    }

    private void Apply(bool on)
    {
        if (overlay != null) overlay.SetEnabled(on);
    }
}
