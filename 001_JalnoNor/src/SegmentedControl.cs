using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Reusable segmented button group for USS UI (View-tab pattern). Options may carry an icon
/// (preferred) or fall back to a text label; the active segment uses the theme accent.
/// </summary>
public class SegmentedControl
{
    public class Option
    {
        public string value;
        public string label;          // optional text; null/empty renders icon-only
        public Texture2D icon;        // optional icon, preferred over the text label
        public string tooltip;        // optional
        public bool separatorBefore;
    }

    public UIThemeController theme;
    public bool useBrandForeground;
    public bool autoWidth;
    public bool vertical;
    public Action<string> onChange;

    VisualElement container;
    string current;
    readonly List<Option> options = new List<Option>();
    readonly List<Button> buttons = new List<Button>();

    public SegmentedControl(UIThemeController themeController)
    {
        theme = themeController;
    }

    public string Value => current;
    public VisualElement Root => container;

    /// <summary>
    /// Each call builds a fresh container and clears the option and button lists, so Root and every
    /// lookup refer only to the latest build.
    /// </summary>
    public VisualElement Build(List<Option> opts, string initialValue)
    {
        container = new VisualElement();
        container.AddToClassList("segmented");
        if (vertical) container.AddToClassList("segmented-vertical");
        if (autoWidth) container.AddToClassList("segmented-auto");

        options.Clear();
        buttons.Clear();

        foreach (Option o in opts)
        {
            if (o.separatorBefore) container.Add(BuildSeparator());
            options.Add(o);

            Option captured = o;
            Button btn = new Button();
            btn.AddToClassList("seg-btn");
            if (!string.IsNullOrEmpty(o.tooltip)) btn.tooltip = o.tooltip;

            bool hasIcon = o.icon != null;
            bool hasLabel = !string.IsNullOrEmpty(o.label);

            if (hasIcon)
            {
                VisualElement iconEl = new VisualElement();
                iconEl.AddToClassList("seg-icon");
                // Icon + label: the icon sits in a fixed left gutter so every entry's text
                // starts at the same x (see .seg-icon-with-label in SceneView.uss).
                if (hasLabel) iconEl.AddToClassList("seg-icon-with-label");
                iconEl.style.backgroundImage = new StyleBackground(o.icon);
                // Clicks must bubble up to the Button.
                iconEl.pickingMode = PickingMode.Ignore;
                btn.Add(iconEl);
            }

            if (hasLabel)
            {
                Label label = new Label(o.label);
                label.pickingMode = PickingMode.Ignore;
                btn.Add(label);
            }

            // Capture the loop's own copy so each button's click selects its own option rather
            // than whatever the loop variable last held.
            btn.clicked += () => Select(captured.value, true);
            buttons.Add(btn);
            container.Add(btn);
        }

        SetValue(initialValue);
        return container;
    }

    public void SetValue(string value)
    {
        Select(value, false);
    }

    /// <summary>The segment button for an option value, or null — lets anchors track a cell
    /// that another control may replace (e.g. Unit / Feet for cursor zoom).</summary>
    public VisualElement GetOptionButton(string value)
    {
        // options and buttons are filled in step, so the same index addresses an option and its
        // button; the first option with a matching value wins on duplicates.
        for (int i = 0; i < options.Count; i++)
            if (options[i].value == value) return buttons[i];
        return null;
    }

    /// <summary>The separator directly before a cell, or null when there is none.</summary>
    public VisualElement SeparatorBefore(VisualElement cell)
    {
        if (container == null || cell == null) return null;
        int idx = container.IndexOf(cell);
        // Index 0 has nothing before it, and -1 means the cell is not in this container.
        if (idx <= 0) return null;
        VisualElement prev = container[idx - 1];
        if (prev != null && prev.ClassListContains("seg-separator")) return prev;
        return null;
    }

    /// <summary>The icon element of an option's segment, or null.</summary>
    public VisualElement GetOptionIcon(string value)
    {
        for (int i = 0; i < options.Count; i++)
            if (options[i].value == value) return buttons[i].Q<VisualElement>(className: "seg-icon");
        return null;
    }

    /// <summary>Replaces the text label of an option's segment, if it has one.</summary>
    public void SetLabel(string value, string text)
    {
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].value == value)
            {
                // An icon-only segment has no Label, so the stored label stays unchanged and no
                // text element is added.
                Label label = buttons[i].Q<Label>();
                if (label != null)
                {
                    label.text = text;
                    options[i].label = text;
                }
                return;
            }
        }
    }

    /// <summary>Appends a non-segment control (e.g. icon toggle) as its own cell with a split.</summary>
    public void AppendExtra(VisualElement el, bool separatorBefore)
    {
        if (container == null || el == null) return;
        if (separatorBefore) container.Add(BuildSeparator());
        // Detach first so an element moved from another parent is not attached twice.
        if (el.parent != null) el.parent.Remove(el);
        container.Add(el);
    }

    /// <summary>Dial-out row: splits only the extra toggle from sibling segments.</summary>
    public void InsertExtraAfter(VisualElement anchor, VisualElement el, bool separatorBefore)
    {
        if (container == null || el == null) return;
        // A missing anchor or one from another container falls back to appending at the end.
        if (anchor == null || anchor.parent != container)
        {
            AppendExtra(el, separatorBefore);
            return;
        }
        if (el.parent != null) el.parent.Remove(el);
        // Insert right after the anchor; when a separator goes first, the index advances one more
        // so the element lands after it.
        int idx = container.IndexOf(anchor) + 1;
        if (separatorBefore)
        {
            container.Insert(idx, BuildSeparator());
            idx++;
        }
        container.Insert(idx, el);
    }

    VisualElement BuildSeparator()
    {
        VisualElement separator = new VisualElement();
        separator.AddToClassList("seg-separator");
        separator.pickingMode = PickingMode.Ignore;
        // Inline margins so the split is visible even without a USS rule.
        separator.style.flexGrow = 0f;
        separator.style.flexShrink = 0f;
        separator.style.alignSelf = Align.Stretch;
        separator.style.backgroundColor = new Color(0.30f, 0.33f, 0.39f, 1f);
        // Vertical groups get a 1px horizontal rule and horizontal groups a 1px vertical rule,
        // with the wider margins along the flow axis.
        if (vertical)
        {
            separator.style.height = 1f;
            separator.style.marginTop = 4f;
            separator.style.marginBottom = 4f;
            separator.style.marginLeft = 3f;
            separator.style.marginRight = 3f;
        }
        else
        {
            separator.style.width = 1f;
            separator.style.marginTop = 3f;
            separator.style.marginBottom = 3f;
            separator.style.marginLeft = 4f;
            separator.style.marginRight = 4f;
        }
        return separator;
    }

    void Select(string value, bool fire)
    {
        // Any value is stored, even one no option has; then every segment renders idle and Value
        // returns that string.
        current = value;
        for (int i = 0; i < options.Count; i++)
        {
            bool active = options[i].value == value;
            ApplyButtonState(buttons[i], active);
        }

        // Only user clicks fire onChange; SetValue and the initial Build select silently so
        // callers can sync state without feedback loops.
        if (fire && onChange != null) onChange(value);
    }

    void ApplyButtonState(Button btn, bool active)
    {
        // Null for text-only segments, so every glyph-tint step below checks seg first.
        VisualElement seg = btn.Q<VisualElement>(className: "seg-icon");

        if (active)
        {
            // Flatter (View buttons match) + a clear border so the active cell and its
            // vivid icon read against the idle one.
            btn.AddToClassList("seg-btn-active");

            if (useBrandForeground)
            {
                // Tool palette: vivid fill chip + theme-switching brand glyphs.
                btn.AddToClassList("accent-fill-bright");
                btn.AddToClassList("accent-vivid-border");
            }
            else
            {
                // Soft chip fill with an accent border.
                btn.AddToClassList("accent-fill");
                btn.AddToClassList("accent-border");
            }

            if (useBrandForeground)
            {
                // .icon-btn*.brand-fg shell + .cm-fg on the glyph (ToolbarIconPalette.Apply when active).
                btn.AddToClassList("brand-fg");
                if (seg != null) seg.AddToClassList("brand-on-fill-image");
            }
            else
            {
                // Brighter glyph pops against the soft fill.
                btn.AddToClassList("accent-vivid-fg");
                if (seg != null) seg.AddToClassList("accent-vivid-image");
            }

            // Without a theme the active state relies on USS classes alone; with one, inline
            // colors override those classes.
            if (theme != null)
            {
                Color accent = theme.GetAccent();
                // The soft-chip border reuses the accent at 0.55 alpha so it reads lighter than
                // the fill.
                Color border = new Color(accent.r, accent.g, accent.b, 0.55f);
                if (useBrandForeground)
                {
                    btn.style.backgroundColor = theme.GetAccentFillBright();
                    theme.SetBorderColor(btn, theme.GetAccentVivid());
                }
                else
                {
                    btn.style.backgroundColor = theme.GetAccentFill();
                    theme.SetBorderColor(btn, border);
                }
                Color glyph = useBrandForeground ? theme.BrandIconColor() : theme.GetAccentVivid();
                btn.style.color = glyph;
                if (seg != null) seg.style.unityBackgroundImageTintColor = glyph;
                // The early return skips the idle branch; the active and idle states are exclusive
                // for each call.
                btn.style.unityFontStyleAndWeight = FontStyle.Normal;
                return;
            }
        }
        else
        {
            // Strip every accent class either mode may have added, plus older variants, so
            // switching useBrandForeground between selections leaves no stale styling.
            btn.RemoveFromClassList("seg-btn-active");
            btn.RemoveFromClassList("accent-bg");
            btn.RemoveFromClassList("accent-soft-bg");
            btn.RemoveFromClassList("accent-fill");
            btn.RemoveFromClassList("accent-fill-bright");
            btn.RemoveFromClassList("accent-vivid-border");
            btn.RemoveFromClassList("accent-fg");
            btn.RemoveFromClassList("accent-vivid-fg");
            btn.RemoveFromClassList("accent-border");
            btn.RemoveFromClassList("accent-on-fill");
            btn.RemoveFromClassList("accent-on-fill-border");
            // Drop tint classes so the next Select re-applies per mode.
            btn.RemoveFromClassList("brand-fg");
            if (seg != null) seg.RemoveFromClassList("accent-tint-image");
            if (seg != null) seg.RemoveFromClassList("accent-vivid-image");
            if (seg != null) seg.RemoveFromClassList("accent-on-fill-image");
            if (seg != null) seg.RemoveFromClassList("brand-on-fill-image");
            // StyleKeyword.Null clears the inline overrides set while active, so the USS rules
            // show through again.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
            btn.style.unityFontStyleAndWeight = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
            if (seg != null) seg.style.unityBackgroundImageTintColor = StyleKeyword.Null;
        }
    }
}
