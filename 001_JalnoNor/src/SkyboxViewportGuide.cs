/*
 * Draws an outlined, click-through box over the viewport that marks the largest centred rectangle
 * with the chosen aspect ratio, optionally flipped to portrait. Initialize must run first: it
 * finds the overlay host and the toggle button by name, restores aspect, orientation and
 * visibility from preferences, and builds the box. While the box is visible, Update refits it
 * every frame and reapplies the theme accent whenever it changes. The setters save their value to
 * preferences and refit at once, and the toggle button's border and tint mirror the visibility
 * state.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Skybox viewport guide: draws the current aspect-ratio plane as a thin outlined box,
/// centred over the viewport and re-fit on resize. Toggled from a floating button; the
/// visibility, aspect index and orientation are restored from user preferences.
/// </summary>
public class SkyboxViewportGuide : MonoBehaviour
{
    public UIThemeController theme;
    public float borderWidth = 1f;
    // === Viewport overlay ===
    public bool visible;
    public int aspectIndex;
    public bool vertical;
    private VisualElement host;
    private VisualElement box;
    private Button fab;
    // Fallback colour when no theme is available.
    public Color fallbackColor = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
    /// <summary>
    /// Starts as transparent black so a real theme colour differs from it; Update compares against
    /// it so the colour is reapplied only when it changes.
    /// </summary>
    private Color appliedColor = new Color(0f, 0f, 0f, 0f);

    /// <summary>Wires the toggle button and restores the saved state.</summary>
    public void Initialize(UIDocument doc)
    {
        // Passing true includes inactive objects in the search.
        if (theme == null) { theme = Object.FindObjectOfType<UIThemeController>(true); }
        if (doc == null || doc.rootVisualElement == null) { return; }
        VisualElement root = doc.rootVisualElement;
        host = root.Q("viewport-overlay");
        fab = root.Q<Button>("vguide-fab");

        aspectIndex = UserPreferences.GetSkyboxAspectIndex(0);
        vertical = UserPreferences.GetSkyboxVertical(false);
        // The box is built before SetVisible so the restored visibility can show and size it right
        // away.
        if (host != null) { BuildBox(); }
        if (fab != null) { fab.clicked += ToggleFromFab; }

        // Going through SetVisible also saves the value back and styles the toggle button.
        SetVisible(UserPreferences.GetSkyboxViewGuide(false));
    }

    private void BuildBox()
    {
        box = new VisualElement();
        box.name = "viewport-aspect-guide";
        box.style.position = Position.Absolute;
        box.pickingMode = PickingMode.Ignore; // pointer-transparent: clicks reach the viewport below
        box.style.backgroundColor = Color.clear;
        box.style.borderTopWidth = borderWidth;
        box.style.borderBottomWidth = borderWidth;
        box.style.borderLeftWidth = borderWidth;
        box.style.borderRightWidth = borderWidth;
        // Hidden until SetVisible turns it on.
        box.style.display = DisplayStyle.None;
        host.Add(box);
        ApplyColor(CurrentColor());
    }

    private void ToggleFromFab() { SetVisible(!visible); }

    public void SetVisible(bool on)
    {
        visible = on;
        UserPreferences.SaveSkyboxViewGuide(on);
        if (box != null)
        {
            box.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (on) { Reposition(); }
        }
        // The button is styled even when no overlay host was found, so it still reflects the
        // state.
        SyncFab(on);
    }

    /// <summary>Aspect ratio (W/H) of the current plane.</summary>
    public float AspectWidthOverHeight()
    {
        float[] ratios = JalnoNor.Skybox.SkyboxMap.AspectRatios;
        float ratio = ratios[Mathf.Clamp(aspectIndex, 0, ratios.Length - 1)];
        // Vertical inverts the ratio: a ratio of 2 becomes 0.5, giving a box twice as tall as it
        // is wide.
        return vertical ? 1f / ratio : ratio;
    }

    public void SetAspectIndex(int index)
    {
        float[] ratios = JalnoNor.Skybox.SkyboxMap.AspectRatios;
        // Out-of-range indices are clamped: -3 becomes 0, and a value past the end becomes the
        // last entry.
        aspectIndex = Mathf.Clamp(index, 0, ratios.Length - 1);
        UserPreferences.SaveSkyboxAspectIndex(aspectIndex);
        if (visible) { Reposition(); }
    }

    public void SetVertical(bool v)
    {
        vertical = v;
        UserPreferences.SaveSkyboxVertical(v);
        if (visible) { Reposition(); }
    }

    private void Update()
    {
        if (!visible || box == null) { return; }
        Reposition(); // tracks live resize - the plane keeps its proportion and stays inside the viewport
        Color c = CurrentColor();
        if (c != appliedColor) { ApplyColor(c); } // theme color switches are live
    }

    /// <summary>Largest centred box that fits the viewport with the plane's aspect ratio.</summary>
    private void Reposition()
    {
        if (host == null || box == null) { return; }
        Rect r = host.contentRect;
        // Before layout the content rect can be empty. Skipping here keeps the box from
        // collapsing, and the next Update retries.
        if (r.width <= 1f || r.height <= 1f) { return; }
        float aspect = AspectWidthOverHeight();
        if (aspect <= 0.0001f) { return; }
        float w = r.width;
        float h = w / aspect;
        // Fits the width first, then shrinks to the height if the box is too tall. For a 1600x900
        // host and aspect 1, h 1600 exceeds 900, so h and w become 900, left 350 and top 0.
        if (h > r.height) { h = r.height; w = h * aspect; }
        box.style.left = (r.width - w) / 2f;
        box.style.top = (r.height - h) / 2f;
        box.style.width = w;
        box.style.height = h;
    }

    private Color CurrentColor()
    {
        return theme != null ? theme.GetAccentVivid() : fallbackColor;
    }

    private void ApplyColor(Color c)
    {
        appliedColor = c;
        if (box == null) { return; }
        box.style.borderTopColor = c;
        box.style.borderBottomColor = c;
        box.style.borderLeftColor = c;
        box.style.borderRightColor = c;
    }

    private void SyncFab(bool on)
    {
        if (fab == null) { return; }
        if (theme == null) { theme = Object.FindObjectOfType<UIThemeController>(true); }
        if (on)
        {
            // The colour is read once, at toggle time.
            Color c = theme != null ? theme.GetAccentVivid() : fallbackColor;
            fab.AddToClassList("accent-vivid-image");
            fab.style.unityBackgroundImageTintColor = c;
            fab.AddToClassList("accent-vivid-border");
            fab.style.borderTopWidth = 1f;
            fab.style.borderRightWidth = 1f;
            fab.style.borderBottomWidth = 1f;
            fab.style.borderLeftWidth = 1f;
            if (theme != null) { theme.SetBorderColor(fab, c); }
        }
        else
        {
            fab.RemoveFromClassList("accent-vivid-image");
            // StyleKeyword.Null removes the inline value, so the stylesheet's own tint and borders
            // take over again.
            fab.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            fab.RemoveFromClassList("accent-vivid-border");
            fab.style.borderTopColor = StyleKeyword.Null;
            fab.style.borderRightColor = StyleKeyword.Null;
            fab.style.borderBottomColor = StyleKeyword.Null;
            fab.style.borderLeftColor = StyleKeyword.Null;
            fab.style.borderTopWidth = StyleKeyword.Null;
            fab.style.borderRightWidth = StyleKeyword.Null;
            fab.style.borderBottomWidth = StyleKeyword.Null;
            fab.style.borderLeftWidth = StyleKeyword.Null;
        }
    }
}
