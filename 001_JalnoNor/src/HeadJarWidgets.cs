using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builders shared by several Mesh-mode panels, so the Animator and the Actions
/// panel (and anything added later) read as one consistent control surface.
/// <para>
/// Callers own layout: these all return un-positioned elements. Row spacing is
/// 2px so small controls run into one cohesive group instead of a loose stack.
/// </para>
/// </summary>
public static class HeadJarWidgets
{
    /// <summary>Text colour of long-form sentences (captions, descriptions, notes).</summary>
    public static readonly Color Text = new Color(0.9019608f, 0.9137255f, 0.9372549f, 1f);
    public static readonly Color TextMid = new Color(0.7607843f, 0.78039217f, 0.8156863f, 1f);
    public static readonly Color TextDim = new Color(0.5411765f, 0.5686275f, 0.627451f, 1f);
    /// <summary>Warning copy (fallback notices). Shared so every warning reads amber.</summary>
    public static readonly Color WarnAmber = new Color(1f, 0.78f, 0.35f, 1f);
    public static readonly Color Panel2 = new Color(0.08627451f, 0.101960786f, 0.12941177f, 1f);
    public static readonly Color LineStrong = new Color(0.14901961f, 0.16862746f, 0.20392157f, 1f);

    /// <summary>The uniform inset every stacked control starts at, on the left and on the right.</summary>
    public const float ControlIndent = 12f;

    /// <summary>
    /// The left inset of wrapped prose (a description, a fallback notice, a hint): slightly more than <see cref="ControlIndent"/>.
    /// </summary>
    public const float ProseLeft = 16f;

    /// <summary>
    /// The right inset of wrapped prose.
    /// </summary>
    public const float ProseRight = 20f;

    /// <summary>
    /// A bordered, hover-accented button at the standard button metrics. Owns its <see cref="AccentHoverButton"/> attachment,
    /// so this one call is the whole contract for newly built buttons, with no separate attach step.
    /// Caller sets <c>style.display</c> as needed (visibility is the caller's concern, like everywhere else).
    /// </summary>
    public static Button RowButton(string text, string tooltip, System.Action onClick, UIThemeController theme)
    {
        // The click handler is a closure over onClick, so a null callback gives a button that does
        // nothing when pressed instead of throwing.
        var b = new Button(() => onClick?.Invoke()) { text = text, tooltip = tooltip };
        b.AddToClassList("mesh-btn-row");
        AccentHoverButton.Attach(b, theme);
        return b;
    }

    /// <summary>
    /// A solid green action button (STREAM ALL / STOP ALL): same row metrics as
    /// <see cref="RowButton"/>, but without the accent hover. Caller sets <c>style.display</c> and <c>opacity</c> as needed.
    /// </summary>
    public static Button GreenButton(string text, string tooltip, System.Action onClick)
    {
        // Unlike RowButton, no AccentHoverButton is attached, which is why this builder takes no
        // theme.
        var b = new Button(() => onClick?.Invoke()) { text = text, tooltip = tooltip };
        b.AddToClassList("mesh-btn-row");
        b.AddToClassList("mesh-btn-green");
        return b;
    }

    /// <summary>Dark dropdown. <c>onPicked</c> is given the new index when wired.</summary>
    public static DarkDropdown Dropdown(System.Collections.Generic.List<string> choices, int index,
                                        string tooltip, UIThemeController theme, System.Action<int> onPicked)
    {
        var d = new DarkDropdown { theme = theme };
        // Choices go in before the index so SetIndex has a list to select from.
        d.SetChoices(choices);
        d.SetIndex(index);
        d.tooltip = tooltip;
        // The handler is wired only when onPicked is given; a null callback leaves a dropdown that
        // changes index without reporting it.
        if (onPicked != null) d.onIndexChanged += i => onPicked(i);
        return d;
    }

    /// <summary>
    /// The small number box placed beside a slider, styled and formatted by <see cref="ToolbarNumberField"/>.
    /// Callers own the layout and bind the value on change.
    /// </summary>
    public static TextField NumberField(string tooltip)
    {
        var f = new TextField { tooltip = tooltip };
        ToolbarNumberField.Apply(f);
        return f;
    }

    /// <summary>
    /// A checkbox styled to match the dark toolbar, its mark handled by <see cref="CheckboxToggle"/>.
    /// </summary>
    public static Toggle Checkbox(string label, string tooltip, bool value, UIThemeController theme, System.Action<bool> onChanged)
    {
        var t = new Toggle(label) { tooltip = tooltip };
        // The starting value is set before CheckboxToggle attaches and before the change callback
        // is registered, so building the checkbox never reports a change.
        t.SetValueWithoutNotify(value);
        CheckboxToggle.Attach(t, theme);
        if (onChanged != null)
            t.RegisterValueChangedCallback(e => onChanged(e.newValue));
        return t;
    }

    /// <summary>Set a toggle's value and refresh its mark — the one-call companion to
    /// <see cref="Checkbox"/> for sync code that moves the value without firing the change event.</summary>
    public static void SetCheckbox(Toggle t, bool value, UIThemeController theme)
    {
        // A null toggle is ignored, so sync code can call this before the panel has built its
        // controls.
        if (t == null) return;
        // The value is set without notify so syncing never re-enters the onChanged callback; the
        // Refresh call then redraws the mark, which setting the value alone does not.
        t.SetValueWithoutNotify(value);
        CheckboxToggle.Refresh(t, theme);
    }

    /// <summary>Per-panel section heading, styled by the <c>.mesh-section-label</c> rule.</summary>
    public static Label SectionLabel(string text)
    {
        var l = new Label(text);
        l.AddToClassList("mesh-section-label");
        l.style.marginLeft = ControlIndent;
        l.style.marginTop = 8f;
        // Headings ignore picking so they never take pointer events from the panel around them.
        l.pickingMode = PickingMode.Ignore;
        return l;
    }

    /// <summary>
    /// An inline field label — "Strength", "Sides", "DP Seed" — styled by the
    /// <c>.slider-label</c> rule.
    /// </summary>
    public static Label FieldLabel(string text)
    {
        var l = new Label(text);
        l.AddToClassList("slider-label");
        // Picking is ignored for the same reason as section headings: a label is never a click
        // target.
        l.pickingMode = PickingMode.Ignore;
        return l;
    }

    /// <summary>
    /// Small wrapping sentence at font size 11 in the given colour, inset by <see cref="ProseLeft"/>
    /// and <see cref="ProseRight"/>, and not a pick target.
    /// </summary>
    public static Label Prose(string text, Color color)
    {
        // Normal white-space lets the sentence wrap within the 16px left and 20px right insets;
        // picking is ignored so clicks fall through to the controls beneath.
        return new Label(text) { style = { fontSize = 11f, color = color, whiteSpace = WhiteSpace.Normal, marginLeft = ProseLeft, marginRight = ProseRight }, pickingMode = PickingMode.Ignore };
    }

    /// <summary>Horizontal grouping row.</summary>
    public static VisualElement Row() => new VisualElement
    {
        style = { flexDirection = FlexDirection.Row, alignItems = Align.Center }
    };

    /// <summary>Inset a control by <see cref="ControlIndent"/> on both sides, with 2px above.</summary>
    public static void Indent(VisualElement e)
    {
        // A null element is skipped, so optional controls can be passed without a check.
        if (e == null) return;
        // The same 12px goes on both sides so stacked controls line up with section headings,
        // which also start at ControlIndent.
        e.style.marginLeft = ControlIndent;
        e.style.marginRight = ControlIndent;
        // The 2px top margin keeps consecutive rows tight enough to read as one group.
        e.style.marginTop = 2f;
    }

}
