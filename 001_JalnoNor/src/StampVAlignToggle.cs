/*
 * Lets a button switch the stamp tool's vertical-align flag, but only while the symmetry settings
 * report enabled. Initialize finds the button, hooks Toggle to its clicks and
 * HandleSymmetryChanged to symmetry changes, and OnDestroy unhooks both. Every state change ends
 * in Apply, which writes the effective flag to the stamp tool and restyles the button as unusable,
 * on or off. If the UIDocument has no root yet, Initialize returns before wiring either event, so
 * it must run after the UI is built.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Stamps-window "V-Align" pill that toggles StampToolController.verticalAlign. Only usable
/// while symmetry is on, so it is disabled and forced off while symmetry is off.
/// </summary>
public class StampVAlignToggle : MonoBehaviour
{
    public StampToolController stampTool;
    public SymmetrySettings symmetry;
    public UIDocument uiDocument;
    public UIThemeController theme;

    private Button button;
    private bool isOn;      // whether the user has turned V-Align on
    private bool canUse;    // symmetry != Off

    /// <summary>
    /// Uses the symmetry reference already assigned on this component.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        Initialize(doc, symmetry);
    }

    public void Initialize(UIDocument doc, SymmetrySettings sym)
    {
        uiDocument = doc;
        symmetry = sym;

        if (theme == null)
        {
            // Passing true lets the search also find a theme controller on an inactive object.
            theme = FindObjectOfType<UIThemeController>(true);
        }

        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        button = uiDocument.rootVisualElement.Q<Button>("stamp-valign-btn");
        isOn = false;
        canUse = symmetry != null && symmetry.enabled;
        Apply();

        if (button != null)
        {
            button.clicked += Toggle;
        }

        if (symmetry != null)
        {
            symmetry.OnChanged += HandleSymmetryChanged;
        }
    }

    private void OnDestroy()
    {
        if (button != null)
        {
            button.clicked -= Toggle;
        }

        if (symmetry != null)
        {
            symmetry.OnChanged -= HandleSymmetryChanged;
        }
    }

    public void Toggle()
    {
        // SetEnabled in Apply already blocks clicks on a disabled button; this guard also covers
        // direct calls to Toggle.
        if (!canUse)
        {
            return;
        }

        isOn = !isOn;
        Apply();
    }

    private void HandleSymmetryChanged()
    {
        bool nowCanUse = symmetry != null && symmetry.enabled;
        if (nowCanUse)
        {
            // Any symmetry change while symmetry is on starts V-Align off again.
            isOn = false;
        }

        if (!nowCanUse)
        {
            isOn = false;
        }

        // Both branches above clear isOn, so V-Align is always off after a symmetry change and the
        // user must turn it on again.
        canUse = nowCanUse;
        Apply();
    }

    private void Apply()
    {
        if (stampTool != null)
        {
            // The tool sees true only when both are set, so turning symmetry off also turns
            // alignment off in the tool.
            stampTool.verticalAlign = canUse && isOn;
        }

        if (button == null)
        {
            return;
        }

        button.SetEnabled(canUse);

        if (!canUse)
        {
            // The accent classes are removed so the fixed dimmed inline colors below are what the
            // disabled button shows.
            button.RemoveFromClassList("accent-soft-bg");
            button.RemoveFromClassList("accent-fg");
            button.RemoveFromClassList("accent-border");
            button.style.backgroundColor = new StyleColor(new Color(0.06666667f, 0.07450981f, 0.09411765f, 1f));
            button.style.color = new StyleColor(new Color(0.32156864f, 0.34509805f, 0.39215687f, 1f));
            Color disabledBorder = new Color(0.11764706f, 0.13333334f, 0.16470589f, 1f);
            button.style.borderTopColor = new StyleColor(disabledBorder);
            button.style.borderRightColor = new StyleColor(disabledBorder);
            button.style.borderBottomColor = new StyleColor(disabledBorder);
            button.style.borderLeftColor = new StyleColor(disabledBorder);
        }
        else if (isOn)
        {
            button.AddToClassList("accent-soft-bg");
            button.AddToClassList("accent-fg");
            button.AddToClassList("accent-border");
            // Without a theme controller, the on state is shown only through the three accent
            // classes.
            if (theme != null)
            {
                Color accent = theme.GetAccent();
                // The accent is reused at alpha 0.13 for the background and 0.45 for the border,
                // and at full strength for the text.
                button.style.backgroundColor = new StyleColor(new Color(accent.r, accent.g, accent.b, 0.13f));
                button.style.color = new StyleColor(accent);
                theme.SetBorderColor(button, new Color(accent.r, accent.g, accent.b, 0.45f));
            }
        }
        else
        {
            button.RemoveFromClassList("accent-soft-bg");
            button.RemoveFromClassList("accent-fg");
            button.RemoveFromClassList("accent-border");
            // StyleKeyword.Null clears the inline values set by the other branches, so the
            // stylesheet's colors apply again.
            button.style.backgroundColor = new StyleColor(StyleKeyword.Null);
            button.style.color = new StyleColor(StyleKeyword.Null);
            button.style.borderTopColor = new StyleColor(StyleKeyword.Null);
            button.style.borderRightColor = new StyleColor(StyleKeyword.Null);
            button.style.borderBottomColor = new StyleColor(StyleKeyword.Null);
            button.style.borderLeftColor = new StyleColor(StyleKeyword.Null);
        }
    }
}
