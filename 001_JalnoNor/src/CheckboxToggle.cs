using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The app-wide checkbox: an empty square when off and the same square with its check
/// mark when on. The stock checkmark is hidden and replaced by a box element that carries
/// either the checkbox icons from Resources or, when they are missing, a drawn frame.
/// </summary>
public static class CheckboxToggle
{
    public const string EmptyIconPath = "Icons/Checkbox/CheckboxIcon_Empty_64";
    public const string CheckIconPath = "Icons/Checkbox/CheckboxIcon_Check_64";

    public const string BoxName = "mp-checkbox-box";

    public const float BoxSize = 16f;
    public const float BoxGap = 8f;

    private static readonly Color OffFill = new Color(0.13f, 0.14f, 0.17f, 1f);
    private static readonly Color OffBorder = new Color(0.55f, 0.58f, 0.64f, 1f);
    private static readonly Color FallbackAccent = new Color(1f, 0.55f, 0.15f, 1f);

    /// <summary>
    /// Loaded once on the first Paint and cached. A missing icon stays null and every box falls
    /// back to the drawn frame.
    /// </summary>
    private static Texture2D emptyTex;
    private static Texture2D checkTex;
    private static bool texTried;

    /// <summary>
    /// Safe to call again on the same toggle. The box is made only if absent, and the class marker
    /// stops a second value-change callback from being registered. It always repaints to the
    /// current value.
    /// </summary>
    public static void Attach(Toggle toggle, UIThemeController theme)
    {
        if (toggle == null) return;

        // Row layout: box first, label after it.
        toggle.style.flexDirection = FlexDirection.Row;
        toggle.style.justifyContent = Justify.FlexStart;
        toggle.style.alignItems = Align.Center;

        // Hide the stock checkmark; the box below takes its place.
        var stockMark = toggle.Q(null, Toggle.ussClassName + "__checkmark");
        if (stockMark != null) stockMark.style.display = DisplayStyle.None;

        var box = toggle.Q<VisualElement>(BoxName);
        if (box == null)
        {
            box = new VisualElement();
            box.name = BoxName;
            // A graphic, not a control: picking off keeps the Toggle's own click/change
            // handling on the toggle itself.
            box.pickingMode = PickingMode.Ignore;
            box.style.width = BoxSize;
            box.style.height = BoxSize;
            box.style.flexGrow = 0f;
            box.style.flexShrink = 0f;
            box.style.marginRight = BoxGap;
            box.style.borderTopWidth = 1f;
            box.style.borderRightWidth = 1f;
            box.style.borderBottomWidth = 1f;
            box.style.borderLeftWidth = 1f;
            box.style.borderTopLeftRadius = 3f;
            box.style.borderTopRightRadius = 3f;
            box.style.borderBottomLeftRadius = 3f;
            box.style.borderBottomRightRadius = 3f;
            // Inserted at index 0 so the box sits before the label in the row.
            toggle.Insert(0, box);
        }

        // Let the label shrink instead of being crushed, and drop the margin the stock
        // checkmark needed; the box owns its own gap.
        var label = toggle.Q<Label>(null, Toggle.ussClassName + "__label");
        if (label != null)
        {
            label.style.flexShrink = 1f;
            label.style.minWidth = 0f;
            label.style.marginLeft = 0f;
        }

        // Registered once per toggle; this handler only repaints.
        if (!toggle.ClassListContains("mp-checkbox"))
        {
            toggle.AddToClassList("mp-checkbox");
            // The theme captured here on the first Attach is the one used for every later value
            // change; later calls only pass their theme to the immediate Paint.
            toggle.RegisterValueChangedCallback(evt => Paint(toggle, evt.newValue, theme));
        }
        Paint(toggle, toggle.value, theme);
    }

    /// <summary>
    /// Repaints with a new theme or accent without changing the value. Does nothing unless Attach
    /// has already added the box.
    /// </summary>
    public static void Refresh(Toggle toggle, UIThemeController theme)
    {
        if (toggle == null) return;
        Paint(toggle, toggle.value, theme);
    }

    private static void Paint(Toggle toggle, bool on, UIThemeController theme)
    {
        if (toggle == null) return;
        var box = toggle.Q<VisualElement>(BoxName);
        if (box == null) return;

        Color accent = theme != null ? theme.GetAccentVivid() : FallbackAccent;

        if (!texTried)
        {
            texTried = true;
            emptyTex = Resources.Load<Texture2D>(EmptyIconPath);
            checkTex = Resources.Load<Texture2D>(CheckIconPath);
        }

        // Each state falls back on its own, so if only one icon loaded, one state shows art and
        // the other a frame.
        Texture2D pick = on ? checkTex : emptyTex;
        if (pick != null)
        {
            box.style.backgroundImage = new StyleBackground(pick);
            // The check takes the accent tint, the empty square the border color.
            box.style.unityBackgroundImageTintColor = on ? accent : OffBorder;
            box.style.backgroundColor = Color.clear;
            box.style.borderTopWidth = 0f;
            box.style.borderRightWidth = 0f;
            box.style.borderBottomWidth = 0f;
            box.style.borderLeftWidth = 0f;
        }
        else
        {
            // No art: keep the square + filled-when-on behaviour so the control still reads.
            box.style.backgroundImage = new StyleBackground(default(Texture2D));
            box.style.backgroundColor = on ? accent : OffFill;
            box.style.borderTopWidth = 1f;
            box.style.borderRightWidth = 1f;
            box.style.borderBottomWidth = 1f;
            box.style.borderLeftWidth = 1f;
            box.style.borderTopColor = on ? accent : OffBorder;
            box.style.borderRightColor = on ? accent : OffBorder;
            box.style.borderBottomColor = on ? accent : OffBorder;
            box.style.borderLeftColor = on ? accent : OffBorder;
        }

        var label = toggle.Q<Label>(null, Toggle.ussClassName + "__label");
        // The label takes the accent color while checked and white while unchecked.
        if (label != null) label.style.color = on ? accent : Color.white;
    }
}
