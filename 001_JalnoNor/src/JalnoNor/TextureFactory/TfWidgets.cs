using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.TextureFactory
{
    /// <summary>The texture factory window's colours and small control builders.</summary>
    public static class TfWidgets
    {
        public static readonly Color Panel = new Color(0.059f, 0.071f, 0.090f);
        public static readonly Color Panel2 = new Color(0.086f, 0.102f, 0.129f);
        public static readonly Color Raised = new Color(0.082f, 0.094f, 0.118f);
        public static readonly Color Line = new Color(0.110f, 0.125f, 0.153f);
        public static readonly Color LineStrong = new Color(0.149f, 0.169f, 0.204f);
        public static readonly Color Text = new Color(0.902f, 0.914f, 0.937f);
        public static readonly Color TextMid = new Color(0.761f, 0.780f, 0.816f);
        public static readonly Color TextDim = new Color(0.541f, 0.569f, 0.627f);

        public static Label SectionLabel(string text)
        {
            Label l = new Label(text);
            l.style.color = TextDim;
            l.style.fontSize = 10f;
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.marginTop = 8f;
            l.style.marginBottom = 3f;
            return l;
        }

        /// <summary>A horizontal row with centred children.</summary>
        public static VisualElement Row()
        {
            VisualElement r = new VisualElement();
            r.style.flexDirection = FlexDirection.Row;
            r.style.alignItems = Align.Center;
            r.style.marginBottom = 3f;
            return r;
        }

        /// <summary>A flat button; with a theme its border takes the accent while hovered.</summary>
        public static Button Button(string text, Action onClick, UIThemeController theme)
        {
            Button b = new Button();
            b.text = text;
            b.AddToClassList("tbtn");
            b.style.flexGrow = 1f;
            b.style.height = 22f;
            b.style.fontSize = 11f;
            b.style.color = Text;
            b.style.backgroundColor = Panel2;
            SetBorder(b, 1f, LineStrong);
            Round(b, 4f);
            if (onClick != null) b.clicked += onClick;
            if (theme != null)
            {
                b.RegisterCallback<PointerEnterEvent>(e => theme.SetAccentBorder(b, true));
                b.RegisterCallback<PointerLeaveEvent>(e => theme.SetAccentBorder(b, false));
            }
            return b;
        }

        /// <summary>A dark dropdown showing the choice at index; onPicked gets the new index.</summary>
        public static DarkDropdown Dropdown(List<string> choices, int index, Action<int> onPicked)
        {
            DarkDropdown d = new DarkDropdown();
            d.SetChoices(choices);
            d.SetIndex(index);
            if (onPicked != null) d.onIndexChanged += onPicked;
            return d;
        }

        /// <summary>An integer text field; onChanged gets each value that parses.</summary>
        public static TextField NumberField(int value, Action<int> onChanged)
        {
            TextField f = new TextField();
            f.value = value.ToString();
            f.style.flexGrow = 1f;
            f.RegisterValueChangedCallback(e =>
            {
                if (onChanged != null && int.TryParse(e.newValue, out int v)) onChanged(v);
            });
            return f;
        }

        public static void Round(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        public static void SetBorder(VisualElement e, float w, Color c)
        {
            e.style.borderTopWidth = w;
            e.style.borderBottomWidth = w;
            e.style.borderLeftWidth = w;
            e.style.borderRightWidth = w;
            e.style.borderTopColor = c;
            e.style.borderBottomColor = c;
            e.style.borderLeftColor = c;
            e.style.borderRightColor = c;
        }
    }
}
