/*
 * Drives a UI Toolkit toggle that switches decalBrush.mirrorPaintsHidden. Initialize must be
 * called with the document: it finds the button, adds an icon child, moves the button after
 * another button and subscribes to clicks and symmetry changes. isOn holds the user's choice and
 * canUse mirrors symmetry.enabled. ApplyVisual writes canUse && isOn to the brush and restyles the
 * button, so the brush flag follows any change to either value. OnDestroy removes both
 * subscriptions.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Toggle button for the ghost/eye-hidden mirror paint feature.
///
/// Finds the "ghost-outline-btn" element in the runtime UI document,
/// flips DecalBrushController.mirrorPaintsHidden on click, and toggles the
/// accent styling. The button is only usable while symmetry is enabled.
/// </summary>
public class GhostOutlineButton : MonoBehaviour
{
    public DecalBrushController decalBrush;
    public SymmetrySettings symmetry;
    public UIDocument uiDocument;
    public UIThemeController theme;   // optional, for accent color reuse

    Button button;
    bool isOn = false;
    bool canUse = false;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The true argument lets the search include inactive objects.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        // If the document or the button is missing, no handlers are attached and the brush flag is
        // left unchanged.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        var root = uiDocument.rootVisualElement;
        button = root.Q<Button>("ghost-outline-btn");
        if (button == null) return;

        // The label is cleared so only the icon glyph shows.
        button.text = string.Empty;

        // Icon child
        var iconChild = new VisualElement();
        iconChild.AddToClassList("btn-glyph");
        // Ignoring picking lets clicks on the icon reach the button.
        iconChild.pickingMode = PickingMode.Ignore;
        var iconTexture = Resources.Load<Texture2D>("Icons/ghostOutline");
        if (iconTexture != null)
            iconChild.style.backgroundImage = new StyleBackground(iconTexture);
        button.Add(iconChild);

        // Reposition: place directly after the stamp-valign button.
        var anchorBtn = root.Q("stamp-valign-btn");
        if (anchorBtn != null && anchorBtn.parent != null)
        {
            var parent = anchorBtn.parent;
            // The button is removed before the index is read, so the index stays right even when
            // it sat earlier in the same parent. For example, [btn, anchor, x] becomes [anchor,
            // x], idx is 0, and inserting at 1 gives [anchor, btn, x].
            if (button.parent != null) button.parent.Remove(button);
            int idx = parent.IndexOf(anchorBtn);
            parent.Insert(idx + 1, button);
        }

        // Every initialization starts off, which also clears the brush flag through ApplyVisual.
        isOn = false;
        canUse = symmetry != null && symmetry.enabled;
        ApplyVisual();

        button.clicked += Toggle;

        // Track symmetry changes at runtime.
        if (symmetry != null) symmetry.OnChanged += HandleSymmetryChanged;
    }

    void OnDestroy()
    {
        if (button != null) button.clicked -= Toggle;
        if (symmetry != null) symmetry.OnChanged -= HandleSymmetryChanged;
    }

    public void Toggle()
    {
        // Clicks are ignored while symmetry is off.
        if (!canUse) return;
        isOn = !isOn;
        ApplyVisual();
    }

    void HandleSymmetryChanged()
    {
        canUse = symmetry != null && symmetry.enabled;
        // Turning symmetry off forces the toggle off, and turning it back on leaves it off until
        // clicked again.
        if (!canUse) isOn = false;
        ApplyVisual();
    }

    void ApplyVisual()
    {
        if (decalBrush != null)
            decalBrush.mirrorPaintsHidden = canUse && isOn;
        if (button == null) return;

        button.SetEnabled(canUse);

        if (!canUse)
        {
            // Disabled look: dim background, muted text, no accent border.
            button.RemoveFromClassList("accent-soft-bg");
            button.RemoveFromClassList("accent-fg");
            button.RemoveFromClassList("accent-border");
            // Inline colours override the stylesheet and stay in place until the off branch clears
            // them.
            button.style.backgroundColor = new Color(0.06666667f, 0.07450981f, 0.09411765f, 1f);
            button.style.color = new Color(0.32156864f, 0.34509805f, 0.39215687f, 1f);
            Color darkBorder = new Color(0.11764706f, 0.13333334f, 0.16470589f, 1f);
            button.style.borderTopColor = darkBorder;
            button.style.borderRightColor = darkBorder;
            button.style.borderBottomColor = darkBorder;
            button.style.borderLeftColor = darkBorder;
            return;
        }

        if (isOn)
        {
            button.AddToClassList("accent-soft-bg");
            button.AddToClassList("accent-fg");
            button.AddToClassList("accent-border");
            if (theme != null)
            {
                Color accent = theme.GetAccent();
                // The accent is used at 13% alpha for the background and at 45% for the border.
                button.style.backgroundColor = new Color(accent.r, accent.g, accent.b, 0.13f);
                button.style.color = accent;
                theme.SetBorderColor(button, new Color(accent.r, accent.g, accent.b, 0.45f));
            }
        }
        else
        {
            button.RemoveFromClassList("accent-soft-bg");
            button.RemoveFromClassList("accent-fg");
            button.RemoveFromClassList("accent-border");
            // StyleKeyword.Null removes the inline values, which also clears any dark disabled
            // colours, so the stylesheet applies again.
            button.style.backgroundColor = StyleKeyword.Null;
            button.style.color = StyleKeyword.Null;
            button.style.borderTopColor = StyleKeyword.Null;
            button.style.borderRightColor = StyleKeyword.Null;
            button.style.borderBottomColor = StyleKeyword.Null;
            button.style.borderLeftColor = StyleKeyword.Null;
        }
    }
}
