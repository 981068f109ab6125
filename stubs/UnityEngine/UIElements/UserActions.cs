// Stand-in for the Unity engine (UnityEngine.UIElements): what a user does to the UI, for the host and tests
// (not part of Unity's API).
using System;
using System.Globalization;
using System.Text;

namespace UnityEngine.UIElements
{
    /// <summary>Acts like a user on elements: click, set a value, and print a tree.</summary>
    public static class UserActions
    {
        /// <summary>
        /// Presses and releases the mouse pointer on the element's centre (PointerDown, PointerUp to the capturing
        /// element if any, then ClickEvent), so Button.clicked fires and a Toggle flips. False when the element is
        /// disabled or not displayed when clicked (a button that disables itself on the click was clickable).
        /// </summary>
        public static bool Click(VisualElement e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            bool clickable = e.enabledInHierarchy && e.IsDisplayed();
            Vector2 pos = e.worldBound.center;
            int id = PointerId.mousePointerId;
            using (PointerDownEvent down = PointerDownEvent.Make(pos, id, 0, 1, 1)) Dispatcher.Dispatch(down, e);
            VisualElement upTarget = e.panel is Panel p && p.captures.TryGetValue(id, out VisualElement c) ? c : e;
            using (PointerUpEvent up = PointerUpEvent.Make(pos, id, 0, 0, 1)) Dispatcher.Dispatch(up, upTarget);
            using (ClickEvent click = ClickEvent.Make(pos, id, 0, 0, 1)) Dispatcher.Dispatch(click, e);
            return clickable;
        }

        /// <summary>Presses and releases a key: KeyDownEvent and KeyUpEvent to each panel's focused element, else to the panel's root.</summary>
        public static void Key(KeyCode key, char character = '\0', bool shift = false, bool ctrl = false, bool alt = false)
        {
            foreach (Panel p in Panel.panels.ToArray())
            {
                VisualElement target = p.focusController.focusedElement as VisualElement ?? p.visualTree;
                using (KeyDownEvent down = KeyDownEvent.GetPooled(character, key, shift, ctrl, alt)) Dispatcher.Dispatch(down, target);
                using (KeyUpEvent up = KeyUpEvent.GetPooled(character, key, shift, ctrl, alt)) Dispatcher.Dispatch(up, target);
            }
        }

        /// <summary>Sets the value of a Toggle, Slider, SliderInt, TextField, DropdownField (a choice or its index) or other value control, raising ChangeEvent.</summary>
        public static void SetValue(VisualElement e, string value)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (e)
            {
                case DropdownField d:
                    if (d.choices != null && !d.choices.Contains(value) && int.TryParse(value, NumberStyles.Integer, inv, out int index)) d.index = index;
                    else d.value = value;
                    return;
                case INotifyValueChanged<string> s: s.value = value; return;
                case INotifyValueChanged<bool> b:
                    string v = value.Trim().ToLowerInvariant();
                    b.value = v == "true" || v == "1" || v == "on" || v == "yes";
                    return;
                case INotifyValueChanged<float> f: f.value = float.Parse(value, NumberStyles.Float, inv); return;
                case INotifyValueChanged<int> i: i.value = (int)Math.Round(double.Parse(value, NumberStyles.Float, inv)); return;
            }
            throw new ArgumentException("'" + e + "' has no value to set");
        }

        /// <summary>
        /// A text tree, one element a line indented by depth: type, #name, .classes (not Unity's own), "text", label, = value,
        /// and [display:none], [hidden], [disabled]. The parts of value controls are not listed.
        /// </summary>
        public static string Dump(VisualElement root)
        {
            var sb = new StringBuilder();
            if (root != null) Dump(root, 0, sb);
            return sb.ToString();
        }

        private static void Dump(VisualElement e, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            foreach (string c in e.GetClasses())
                if (!c.StartsWith("unity-")) sb.Append(" .").Append(c);
            string text = e is TextElement t ? t.text : e is Toggle tg ? tg.text : null;
            if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            string value = null, label = null;
            switch (e)
            {
                case Toggle x: value = x.value ? "true" : "false"; label = x.label; break;
                case Slider x: value = x.value.ToString("0.###", CultureInfo.InvariantCulture); label = x.label; break;
                case SliderInt x: value = x.value.ToString(CultureInfo.InvariantCulture); label = x.label; break;
                case TextField x: value = "\"" + x.value + "\""; label = x.label; break;
                case DropdownField x: value = "\"" + x.value + "\""; label = x.label; break;
            }
            if (!string.IsNullOrEmpty(label)) sb.Append(" label=\"").Append(label).Append('"');
            if (value != null) sb.Append(" = ").Append(value);
            if (e.style.display.value == DisplayStyle.None) sb.Append(" [display:none]");
            if (!e.visible) sb.Append(" [hidden]");
            if (!e.enabledSelf) sb.Append(" [disabled]");
            sb.Append('\n');
            if (value != null) return;
            VisualElement holder = e is ScrollView sv ? sv.contentContainer : e;
            foreach (VisualElement c in holder.HierarchyChildren) Dump(c, depth + 1, sb);
        }
    }
}
