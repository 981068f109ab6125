// Stand-in for the Unity engine (UnityEngine.UIElements): what a user does to the UI, for the host and tests
// (not part of Unity's API).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine.UIElements
{
    /// <summary>Acts like a user on elements: click, set a value, find by text, move and press the pointer, and print a tree.</summary>
    public static class UserActions
    {
        private static readonly Dictionary<int, VisualElement> pressTargets = new Dictionary<int, VisualElement>();
        private static int pressedButtons;
        private static Vector2 lastPointer;

        /// <summary>
        /// Presses and releases the mouse pointer on the element's centre (PointerDown, PointerUp to the capturing
        /// element if any, then ClickEvent), so Button.clicked fires and a Toggle flips; the press gives a field the focus.
        /// Refused (false, no event sent) when the element is disabled or not displayed.
        /// </summary>
        public static bool Click(VisualElement e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            if (!e.enabledInHierarchy || !e.IsDisplayed()) return false;
            Vector2 pos = e.worldBound.center;
            int id = PointerId.mousePointerId;
            using (PointerDownEvent down = PointerDownEvent.Make(pos, id, 0, 1, 1)) Dispatcher.Dispatch(down, e);
            FocusOnPress(e);
            VisualElement upTarget = e.panel is Panel p && p.captures.TryGetValue(id, out VisualElement c) ? c : e;
            using (PointerUpEvent up = PointerUpEvent.Make(pos, id, 0, 0, 1)) Dispatcher.Dispatch(up, upTarget);
            using (ClickEvent click = ClickEvent.Make(pos, id, 0, 0, 1)) Dispatcher.Dispatch(click, e);
            return true;
        }

        /// <summary>A press gives the focus to the pressed element, or the nearest ancestor, that can take it.</summary>
        private static void FocusOnPress(VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e.canGrabFocus) { e.Focus(); return; }
        }

        /// <summary>Presses and releases a key: KeyDownEvent and KeyUpEvent to each panel's focused element, else to the panel's root.</summary>
        public static void Key(KeyCode key, char character = '\0', bool shift = false, bool ctrl = false, bool alt = false, bool command = false)
        {
            foreach (Panel p in Panel.panels.ToArray())
            {
                VisualElement target = p.focusController.focusedElement as VisualElement ?? p.visualTree;
                using (KeyDownEvent down = KeyDownEvent.GetPooled(character, key, shift, ctrl, alt, command)) Dispatcher.Dispatch(down, target);
                using (KeyUpEvent up = KeyUpEvent.GetPooled(character, key, shift, ctrl, alt, command)) Dispatcher.Dispatch(up, target);
            }
        }

        /// <summary>
        /// The element on top whose text is exactly <paramref name="text"/> (a button's or label's text, a field's label
        /// or a toggle's text giving the field), else the one whose tooltip is; only elements displayed with every
        /// ancestor displayed, inside <paramref name="scope"/> or, when null, in every panel. Null when none.
        /// </summary>
        public static VisualElement FindByText(VisualElement scope, string text)
        {
            VisualElement byText = null, byTooltip = null;
            if (scope != null)
            {
                if (scope.IsDisplayed()) FindByText(scope, text, ref byText, ref byTooltip);
            }
            else
                foreach (Panel p in Panel.panels) FindByText(p.visualTree, text, ref byText, ref byTooltip);
            return byText ?? byTooltip;
        }

        private static void FindByText(VisualElement e, string text, ref VisualElement byText, ref VisualElement byTooltip)
        {
            if (e.style.display.value == DisplayStyle.None) return;
            if (e is TextElement t && t.text == text) byText = FieldOf(e);
            else if (e.tooltip == text) byTooltip = e;
            foreach (VisualElement c in e.HierarchyChildren) FindByText(c, text, ref byText, ref byTooltip);
        }

        /// <summary>The field a label or toggle text belongs to, else the element itself.</summary>
        private static VisualElement FieldOf(VisualElement e)
        {
            if (!e.ClassListContains(BaseField<bool>.labelUssClassName) && !e.ClassListContains(Toggle.textUssClassName)) return e;
            for (VisualElement p = e.parent; p != null; p = p.parent)
                if (p.ClassListContains(BaseField<bool>.ussClassName)) return p;
            return e;
        }

        /// <summary>
        /// The field a label stands for: the first field after the label among its parent's children (a label written
        /// above or beside an unnamed field); any other element stands for itself.
        /// </summary>
        public static VisualElement FieldLabelled(VisualElement e)
        {
            if (!(e is Label) || e.parent == null) return e;
            List<VisualElement> kids = e.parent.HierarchyChildren;
            for (int i = kids.IndexOf(e) + 1; i < kids.Count; i++)
            {
                VisualElement field = kids[i].Q(null, BaseField<bool>.ussClassName);
                if (field != null) return field;
            }
            return e;
        }

        /// <summary>Moves the mouse pointer to a screen position (pixels, origin bottom-left): PointerMoveEvent to the element capturing the mouse, else to the top element under it.</summary>
        public static void PointerMove(Vector2 screen)
        {
            Vector2 pos = ToPanel(screen);
            VisualElement target = PointerTarget(pos, true);
            if (target != null)
                using (PointerMoveEvent move = PointerMoveEvent.Make(pos, PointerId.mousePointerId, -1, pressedButtons, 0))
                {
                    move.deltaPosition = pos - lastPointer;
                    Dispatcher.Dispatch(move, target);
                }
            lastPointer = pos;
        }

        /// <summary>
        /// Presses or releases mouse button <paramref name="button"/> (0 left, 1 right, 2 middle) at a screen position:
        /// PointerDownEvent / PointerUpEvent to the capturing element, else to the top element under it; a release over
        /// the element the press went to (or inside it) also sends it a ClickEvent.
        /// </summary>
        public static void PointerButton(Vector2 screen, int button, bool down)
        {
            Vector2 pos = ToPanel(screen);
            int id = PointerId.mousePointerId;
            VisualElement target = PointerTarget(pos, true);
            if (down)
            {
                pressedButtons |= 1 << button;
                pressTargets[button] = target;
                if (target != null)
                    using (PointerDownEvent e = PointerDownEvent.Make(pos, id, button, pressedButtons, 1)) Dispatcher.Dispatch(e, target);
                FocusOnPress(target);
                return;
            }
            pressedButtons &= ~(1 << button);
            pressTargets.TryGetValue(button, out VisualElement pressed);
            pressTargets.Remove(button);
            if (target != null)
                using (PointerUpEvent e = PointerUpEvent.Make(pos, id, button, pressedButtons, 1)) Dispatcher.Dispatch(e, target);
            VisualElement over = PointerTarget(pos, false);
            if (pressed != null && pressed.Contains(over))
                using (ClickEvent e = ClickEvent.Make(pos, id, button, pressedButtons, 1)) Dispatcher.Dispatch(e, pressed);
        }

        /// <summary>Turns the wheel at a screen position: WheelEvent to the top element under it (delta y positive scrolls down, so wheel up is negative).</summary>
        public static void Wheel(Vector2 screen, float dy)
        {
            Vector2 pos = ToPanel(screen);
            VisualElement target = PointerTarget(pos, false);
            if (target == null) return;
            using (WheelEvent e = WheelEvent.GetPooled())
            {
                e.mousePosition = pos;
                e.delta = new Vector3(0f, -dy, 0f);
                e.pressedButtons = pressedButtons;
                Dispatcher.Dispatch(e, target);
            }
        }

        /// <summary>Screen pixels (origin bottom-left) to panel space (origin top-left, scale 1).</summary>
        private static Vector2 ToPanel(Vector2 screen) => new Vector2(screen.x, Screen.height - screen.y);

        /// <summary>The element capturing the mouse (when asked), else the top element under the point in the last panel that has one.</summary>
        private static VisualElement PointerTarget(Vector2 pos, bool captured)
        {
            if (captured)
                foreach (Panel p in Panel.panels)
                    if (p.captures.TryGetValue(PointerId.mousePointerId, out VisualElement c)) return c;
            for (int i = Panel.panels.Count - 1; i >= 0; i--)
            {
                VisualElement hit = Panel.panels[i].Pick(pos);
                if (hit != null) return hit;
            }
            return null;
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
