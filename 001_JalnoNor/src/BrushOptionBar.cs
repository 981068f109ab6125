/*
 * Each frame, Update shows a row of value chips only while the decal brush is active and not
 * erasing. It builds the row lazily the first time both that condition and the UI document allow
 * it. The chips read and write the brush settings through closures, and Size and Opacity are also
 * saved to user preferences. The Rope chip exists only when a follow brush is assigned. The chip
 * bar's popup is closed whenever the row hides.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Option bar of the main brush: Size, Opacity, Angle and Rope (smooth-follow distance) chips,
/// shown while the decal brush paints. Tools that change these values elsewhere call
/// RefreshChipValues so the chips show them.
/// </summary>
public class BrushOptionBar : MonoBehaviour
{
    [Tooltip("UI document the bar is added to.")]
    public UIDocument uiDocument;
    [Tooltip("Brush settings the chips edit.")]
    public DecalSettings decalSettings;
    [Tooltip("The brush; the bar shows while it paints.")]
    public DecalBrushController decalBrush;
    [Tooltip("Smooth-follow rope the Rope chip edits.")]
    public SmoothFollowBrush followBrush;
    [Tooltip("Theme for the chips.")]
    public UIThemeController theme;

    private VisualElement barRoot;
    private PopupChipBar chipBar;

    /// <summary>Re-reads every chip's value from the settings.</summary>
    public void RefreshChipValues()
    {
        if (chipBar != null) chipBar.RefreshValues();
    }

    private void Update()
    {
        // EnsureBar comes last in the condition, so the row is only built once the brush is
        // actually painting.
        bool show = decalBrush != null && decalBrush.brushActive && !decalBrush.eraseMode && EnsureBar();
        // Stays null while the document or settings are missing; chipBar is then null too, so
        // nothing below may run.
        if (barRoot == null) return;
        barRoot.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        // Tick runs only on visible frames; hiding closes the popup so it cannot linger without
        // its row.
        if (show) chipBar.Tick(barRoot);
        else chipBar.ClosePopup();
    }

    private bool EnsureBar()
    {
        if (barRoot != null) return true;
        if (uiDocument == null || uiDocument.rootVisualElement == null || decalSettings == null) return false;
        VisualElement root = uiDocument.rootVisualElement;
        // Placement falls back from the tool-settings area to the viewport overlay, then to the
        // document root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root;
        barRoot = new VisualElement { name = "brush-options" };
        // With Ignore, the row's own box takes no pointer events, but its chips still do.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        barRoot.Add(chipBar.BuildChip("Size", 0.001f, 1f, () => decalSettings.radius,
            v => { decalSettings.radius = v; UserPreferences.SaveBrushRadius(v); }, v => v.ToString("0.000"), "Brush radius"));
        barRoot.Add(chipBar.BuildChip("Opacity", 0f, 1f, () => decalSettings.opacity,
            v => { decalSettings.opacity = v; UserPreferences.SaveBrushOpacity(v); }, v => Mathf.RoundToInt(v * 100f) + "%", "Brush opacity"));
        barRoot.Add(chipBar.BuildChip("Angle", 0f, 360f, () => decalSettings.angle,
            v => decalSettings.angle = v, v => Mathf.RoundToInt(v) + "\u00b0", "Brush rotation"));
        if (followBrush != null)
        {
            barRoot.Add(chipBar.BuildChip("Rope", 0f, 200f, () => followBrush.followDistance,
                v => followBrush.SetFollowDistance(v), v => Mathf.RoundToInt(v) + " px", "Smooth-follow rope length"));
        }
        // Called after all chips are added.
        chipBar.EnsurePopup();
        host.Add(barRoot);
        return true;
    }
}
