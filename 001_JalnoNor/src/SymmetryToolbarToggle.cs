/*
 * Links a symmetry icon and an X/Y/Z segmented control to a shared SymmetrySettings object, and
 * keeps the stamp tool's horizontal-axis mirror flag and the saved user preferences in step with
 * it. Initialize must run once the UI exists. It finds the named elements, builds the segmented
 * control into its anchor, moves the icon and two stamp buttons inside it, then subscribes Sync to
 * the settings' change event. User input goes through Set (picking an axis, which also enables
 * symmetry) or ToggleEnabled (an icon click). Both write the settings and preferences, and Sync
 * repaints the icon and the selected segment after each settings change. OnDestroy removes the
 * click and change subscriptions.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Paint-tab Symmetry button (icon) and its axis menu.
/// Symmetry is separate from the armed Stamp tool. Choosing X/Y/Z from the
/// symmetry menu mirrors while painting, and while placing a configured
/// Stamp. Clicking the icon turns symmetry on or off.
/// </summary>
public class SymmetryToolbarToggle : MonoBehaviour
{
    [Tooltip("Shared symmetry settings. Drives the axis and indicators while a mirror-capable tool/mode is active.")]
    public SymmetrySettings symmetry;
    [Tooltip("Stamp tool controller. Mirroring follows the active Symmetry axis.")]
    public StampToolController stampTool;
    public UIDocument uiDocument;

    [Tooltip("UI theme controller. Drives the GLOW segmented axis menu.")]
    public UIThemeController theme;

    /// <summary>
    /// String values shared by CurrentValue, Set and the segment options; ValueOff is only produced
    /// by CurrentValue, since the built options list X, Y and Z alone.
    /// </summary>
    public const string ValueOff = "off";
    public const string ValueX = "x";
    public const string ValueY = "y";
    public const string ValueZ = "z";

    VisualElement icon;      // the symmetry icon button
    SegmentedControl seg;     // X / Y / Z GLOW segmented control

    // Symmetry cyan when available; dimmed when disabled.
    public Color iconCyan = new Color(0x2E / 255f, 0xE6 / 255f, 0xC9 / 255f, 1f);
    public Color iconOff  = new Color(0.42f, 0.45f, 0.52f, 1f);

    /// Called after the Paint UI is built.
    public void Initialize(UIDocument doc, SymmetrySettings sym)
    {
        uiDocument = doc;
        symmetry = sym;
        // The lookup includes inactive objects and must happen before the segmented control is
        // built, because the theme is passed to its constructor.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;

        icon = root.Q<VisualElement>("symmetry-icon");
        if (icon != null)
        {
            icon.pickingMode = PickingMode.Position;
            icon.RegisterCallback<ClickEvent>(ToggleEnabled);
        }

        VisualElement anchor = root.Q<VisualElement>("symmetry-toolbar-seg");
        if (anchor != null)
        {
            // Build the GLOW segmented control into the popover holder.
            seg = new SegmentedControl(theme);
            // Every segment pick goes to Set, which enables symmetry with the chosen axis.
            seg.onChange = Set;
            // The initial selection comes from CurrentValue, so when symmetry is disabled it
            // starts as "off", which matches none of the three options.
            VisualElement segEl = seg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = ValueX, label = "X", tooltip = "Mirror across X (left/right)" },
                new SegmentedControl.Option { value = ValueY, label = "Y", tooltip = "Mirror across the horizontal screen center (top/bottom)" },
                new SegmentedControl.Option { value = ValueZ, label = "Z", tooltip = "Mirror across Z (front/back)" }
            }, CurrentValue());
            anchor.Add(segEl);

            if (icon != null)
            {
                // The icon is detached from its UXML parent and inserted at index 0, so it sits
                // before the X/Y/Z segments in the same row.
                if (icon.parent != null) icon.parent.Remove(icon);
                segEl.Insert(0, icon);
            }

            // Relocate the STAMP align and axis buttons into this toolbar.
            VisualElement alignHolder = root.Q<VisualElement>("stamp-valign-btn");
            // The stamp align and axis buttons are appended after the segments; each move is
            // skipped if its element is not found.
            if (alignHolder != null)
            {
                if (alignHolder.parent != null) alignHolder.parent.Remove(alignHolder);
                segEl.Add(alignHolder);
            }
            VisualElement axisHolder = root.Q<VisualElement>("stamp-mirror-axis-btn");
            if (axisHolder != null)
            {
                if (axisHolder.parent != null) axisHolder.parent.Remove(axisHolder);
                segEl.Add(axisHolder);
            }
        }

        // Sync runs once here to paint the initial state, then again on each settings change.
        if (symmetry != null) symmetry.OnChanged += Sync;
        Sync();
    }

    void OnDestroy()
    {
        if (icon != null) icon.UnregisterCallback<ClickEvent>(ToggleEnabled);
        if (symmetry != null) symmetry.OnChanged -= Sync;
    }

    // --- GLOW segmented control (values are strings: off / x / y / z) ---

    string CurrentValue()
    {
        // Disabled or missing settings read as "off" whatever the axis; otherwise Y and Z map
        // directly and any other axis becomes "x".
        if (symmetry == null || !symmetry.enabled) return ValueOff;
        if (symmetry.axis == SymmetrySettings.Axis.Y) return ValueY;
        
        if (symmetry.axis == SymmetrySettings.Axis.Z) return ValueZ;
        return ValueX;
    }

    void Set(string value)
    {
        if (symmetry == null) return;
        // Any value other than "y" or "z" becomes axis X; for example, Set("off") enables X
        // mirroring.
        SymmetrySettings.Axis axis = SymmetrySettings.Axis.X;
        if (value == ValueY) axis = SymmetrySettings.Axis.Y;
        else if (value == ValueZ) axis = SymmetrySettings.Axis.Z;
        // Horizontal-axis mirroring on the stamp tool is on only when the axis is Y.
        if (stampTool != null) stampTool.SetMirrorHorizontalAxis(axis == SymmetrySettings.Axis.Y);
        symmetry.SetEnabledAxis(true, axis);
        UserPreferences.SaveSymmetryEnabled(true);
        // Saved axis codes are X→0, Z→1, Y→2, the same mapping ToggleEnabled uses.
        UserPreferences.SaveSymmetryAxis(axis == SymmetrySettings.Axis.Z ? 1 : (axis == SymmetrySettings.Axis.Y ? 2 : 0));
    }

    void ToggleEnabled(ClickEvent evt)
    {
        if (symmetry == null) return;
        // Disabling keeps the current axis, so the next enable restores it; the axis preference is
        // not rewritten here.
        if (symmetry.enabled)
        {
            symmetry.SetEnabledAxis(false, symmetry.axis);
            UserPreferences.SaveSymmetryEnabled(false);
        }
        else
        {
            // Re-enabling mirrors Set: the stamp flag is updated first, then the settings and both
            // preferences.
            if (stampTool != null) stampTool.SetMirrorHorizontalAxis(symmetry.axis == SymmetrySettings.Axis.Y);
            symmetry.SetEnabledAxis(true, symmetry.axis);
            UserPreferences.SaveSymmetryEnabled(true);
            UserPreferences.SaveSymmetryAxis(symmetry.axis == SymmetrySettings.Axis.Z ? 1 : (symmetry.axis == SymmetrySettings.Axis.Y ? 2 : 0));
        }
    }

    void Sync()
    {
        if (icon != null)
            icon.style.color = (symmetry != null && symmetry.enabled) ? iconCyan : iconOff;
        if (stampTool != null && symmetry != null)
            stampTool.mirrorHorizontalAxis = symmetry.enabled && symmetry.axis == SymmetrySettings.Axis.Y;

        if (seg == null) return;
        string v = CurrentValue();
        // SetValue is called only when the displayed value differs from the settings.
        if (seg.Value != v) seg.SetValue(v);
    }
}
