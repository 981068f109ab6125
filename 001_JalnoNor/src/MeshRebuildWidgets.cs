/*
 * Static factory helpers that build the rows, labels and controls of a mesh list in UI Toolkit,
 * tagging each element with USS classes for styling. SetGlyph loads icon textures from
 * Resources/Icons, falling back to text when one is missing. The eye button and rename field wrap
 * caller callbacks in click and key handling. KindsFor produces the row kinds that match a group
 * dropdown's item order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public static class MeshRebuildWidgets
{
    // Left inset for list rows.
    public const float ControlIndent = 12f;
    // Width of the rename field.
    public const float DropdownWidth = 150f;

    public static readonly Color TextDim = new Color(0.5411765f, 0.5686275f, 0.627451f, 1f);

    // Note row at the control inset.
    public static Label Note(string text)
    {
        var note = new Label(text);
        note.AddToClassList("tint-note");
        // Ignoring picking lets clicks pass through the note to the elements beneath it.
        note.pickingMode = PickingMode.Ignore;
        note.style.whiteSpace = WhiteSpace.Normal;
        note.style.marginLeft = ControlIndent;
        note.style.marginRight = ControlIndent;
        return note;
    }

    public static VisualElement Row(bool hidden, bool selected)
    {
        var row = new VisualElement();
        row.AddToClassList("submesh-row");
        if (hidden) row.AddToClassList("submesh-row-hidden");
        // A selected row gets the accent background and border classes on top of the selection
        // class.
        if (selected)
        {
            row.AddToClassList("submesh-row-selected");
            row.AddToClassList("accent-soft-bg");
            row.AddToClassList("accent-border");
        }
        return row;
    }

    public static Label NameLabel(string text)
    {
        var label = new Label(text);
        label.AddToClassList("submesh-name");
        label.tooltip = text;
        label.pickingMode = PickingMode.Ignore;
        return label;
    }

    // Eye-only toggle; shift-click solos.
    public static Button EyeButton(bool hidden, string what, Action<bool> onClick)
    {
        var eye = new Button();
        eye.AddToClassList("submesh-vis-btn");
        // The tooltip and glyph follow the hidden state: a hidden item offers "Show" with the
        // slashed eye, a visible one offers "Hide".
        eye.tooltip = (hidden ? "Show this " : "Hide this ") + what + "\nShift-click: show only this (hide all others)";
        SetGlyph(eye, hidden ? "eye-slash" : "eye");

        // A hidden item's eye is highlighted with the accent classes so hidden items stand out.
        if (hidden)
        {
            eye.AddToClassList("accent-soft-bg");
            eye.AddToClassList("accent-border");
        }

        eye.RegisterCallback<ClickEvent>(evt =>
        {
            // Stops the click from also reaching row handlers; the callback receives whether Shift
            // was held, which the tooltip describes as solo.
            evt.StopPropagation();
            onClick?.Invoke(evt.shiftKey);
        });
        return eye;
    }

    // DarkDropdown configured for a group row.
    public static DarkDropdown GroupDropdown(UIThemeController theme, string placeholder)
    {
        var dd = new DarkDropdown();
        dd.AddToClassList("group-row-dropdown");
        dd.theme = theme;
        dd.placeholder = placeholder;
        return dd;
    }

    // List-row command button with accent hover.
    public static Button RowButton(string text, string tooltip, Action onClick, UIThemeController theme)
    {
        // Wrapping the action lets a null onClick pass without error.
        var btn = new Button(() => onClick?.Invoke());
        btn.text = text;
        btn.tooltip = tooltip;
        btn.AddToClassList("mesh-btn-row");
        AccentHoverButton.Attach(btn, theme);
        return btn;
    }

    // Rename: Enter / focus-loss commits, Esc cancels.
    public static TextField RenameField(string startingText, Action<string> onCommit, Action onCancel)
    {
        var field = new TextField();
        field.value = startingText;
        field.AddToClassList("layer-name-edit");
        RenameFieldStyler.Apply(field);
        field.style.width = DropdownWidth;
        field.style.marginLeft = 8f;

        // Shared by commit and cancel so only the first one runs: Enter commits and the following
        // focus loss does nothing, and Escape followed by blur does not commit.
        bool done = false;
        Action<string> commit = s =>
        {
            if (done) return;
            done = true;
            onCommit?.Invoke(s);
        };
        Action cancel = () =>
        {
            if (done) return;
            done = true;
            onCancel?.Invoke();
        };

        // The trickle-down phase handles Enter and Escape before the text field itself, and
        // stopping propagation keeps them from reaching ancestors such as a panel's Escape
        // handler.
        field.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                evt.StopPropagation();
                commit(field.value);
            }
            else if (evt.keyCode == KeyCode.Escape)
            {
                evt.StopPropagation();
                cancel();
            }
        }, TrickleDown.TrickleDown);

        // Losing focus commits the current text.
        field.RegisterCallback<FocusOutEvent>(_ => commit(field.value));
        return field;
    }

    // Icon button content, with a text fallback if the icon is missing.
    public static void SetGlyph(Button btn, string iconName)
    {
        if (btn == null)
            return;

        // Clears the text and removes only children with the btn-glyph class, so repeated calls
        // such as eye toggles do not stack icons; the loop runs backwards so removals do not shift
        // indices still to be visited.
        btn.text = string.Empty;

        // Remove any previously added glyph element.
        for (int i = btn.childCount - 1; i >= 0; i--)
        {
            if (btn[i].ClassListContains("btn-glyph"))
                btn.RemoveAt(i);
        }

        var tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex == null)
        {
            Debug.LogWarning("[MeshRebuildWidgets] Missing icon Resources/Icons/" + iconName + " - falling back to text.");
            btn.text = "o";
            return;
        }

        var glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }

    // DarkDropdown.Rows for the group dropdown: named groups first, then one
    // separator, then commands. Rows 0..groupCount-1 are the group indices.
    public static List<DarkDropdown.RowKind> KindsFor(int groupCount, int commandCount)
    {
        // For 2 groups and 3 commands this gives Item, Item, Separator, Item, Item, Item, so
        // command j sits at row groupCount + 1 + j; the separator is added even when either count
        // is zero.
        var kinds = new List<DarkDropdown.RowKind>();
        for (int i = 0; i < groupCount; i++)
            kinds.Add(DarkDropdown.RowKind.Item);
        kinds.Add(DarkDropdown.RowKind.Separator);
        for (int i = 0; i < commandCount; i++)
            kinds.Add(DarkDropdown.RowKind.Item);
        return kinds;
    }
}
