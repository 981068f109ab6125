using UnityEngine.UIElements;

/// <summary>
/// Lights a button's border in the theme's accent colour while the pointer is over it.
/// </summary>
public static class AccentHoverButton
{
    /// <summary>A null button or theme is ignored.</summary>
    public static void Attach(Button button, UIThemeController theme)
    {
        if (button == null || theme == null) return;
        button.RegisterCallback<PointerEnterEvent>(evt => theme.SetAccentBorder(button, true));
        button.RegisterCallback<PointerLeaveEvent>(evt => theme.SetAccentBorder(button, false));
        // A button removed while hovered would otherwise stay in the theme's accent set.
        button.RegisterCallback<DetachFromPanelEvent>(evt => theme.SetAccentBorder(button, false));
    }

    public static void AttachAll(UIThemeController theme, params Button[] buttons)
    {
        foreach (Button b in buttons) Attach(b, theme);
    }
}
