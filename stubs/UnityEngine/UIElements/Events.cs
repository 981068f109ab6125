// Stand-in for the Unity engine (UnityEngine.UIElements events): event objects dispatched through the element tree.
using System;

namespace UnityEngine.UIElements
{
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }
    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }

    /// <summary>The base of every UI event: target, phase and propagation flags.</summary>
    public abstract class EventBase : IDisposable
    {
        public long timestamp { get; } = (long)(Time.unscaledTime * 1000.0);
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public virtual bool bubbles => true;
        public virtual bool tricklesDown => true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }

        /// <summary>Input events skip the callbacks of disabled elements.</summary>
        internal virtual bool SkipDisabledElements => false;

        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        internal virtual void PostDispatch() { }
        public virtual void Dispose() { }
    }

    /// <summary>Typed event base with GetPooled; events are plain new objects here.</summary>
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    /// <summary>Pointer state shared by the pointer events.</summary>
    public interface IPointerEvent
    {
        int pointerId { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        Vector3 deltaPosition { get; }
        int button { get; }
    }

    /// <summary>Pointer events: position in panel space, localPosition relative to the current target.</summary>
    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public string pointerType { get; internal set; } = "mouse";
        public bool isPrimary => true;
        public int button { get; internal set; }
        public int pressedButtons { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition => currentTarget is VisualElement e ? (Vector3)e.WorldToLocal(position) : position;
        public Vector3 deltaPosition { get; internal set; }
        public float deltaTime { get; internal set; }
        public int clickCount { get; internal set; }
        public float pressure { get; internal set; }
        public bool shiftKey { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool altKey { get; internal set; }
        public bool commandKey { get; internal set; }
        public bool actionKey => ctrlKey || commandKey;
        internal override bool SkipDisabledElements => true;

        /// <summary>A pointer event at a panel position.</summary>
        internal static T Make(Vector2 panelPosition, int pointerId, int button, int pressedButtons, int clickCount)
        {
            T e = GetPooled();
            e.position = panelPosition;
            e.pointerId = pointerId;
            e.button = button;
            e.pressedButtons = pressedButtons;
            e.clickCount = clickCount;
            e.pressure = pressedButtons != 0 ? 0.5f : 0f;
            return e;
        }
    }

    /// <summary>A pointer button was pressed.</summary>
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    /// <summary>The pointer moved.</summary>
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    /// <summary>A press and release on the same element.</summary>
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    /// <summary>A pointer button was released.</summary>
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
        /// <summary>Releasing the last button ends the pointer's capture.</summary>
        internal override void PostDispatch()
        {
            if (pressedButtons == 0 && target is VisualElement e && e.panel is Panel p
                && p.captures.TryGetValue(pointerId, out VisualElement c))
                c.ReleasePointer(pointerId);
        }
    }

    /// <summary>The pointer entered the element (not propagated).</summary>
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
    }

    /// <summary>The pointer left the element (not propagated).</summary>
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
    }

    /// <summary>Mouse events: mousePosition in panel space.</summary>
    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public Vector2 mousePosition { get; internal set; }
        public Vector2 localMousePosition => currentTarget is VisualElement e ? e.WorldToLocal(mousePosition) : mousePosition;
        public Vector2 mouseDelta { get; internal set; }
        public int button { get; internal set; }
        public int pressedButtons { get; internal set; }
        public int clickCount { get; internal set; }
        public bool shiftKey { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool altKey { get; internal set; }
        public bool commandKey { get; internal set; }
        public bool actionKey => ctrlKey || commandKey;
        internal override bool SkipDisabledElements => true;
    }

    /// <summary>The mouse entered the element (not propagated).</summary>
    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
    }

    /// <summary>The mouse left the element (not propagated).</summary>
    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
    }

    /// <summary>The mouse wheel turned.</summary>
    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; internal set; }
    }

    /// <summary>Key events: key code, character and modifier keys.</summary>
    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public bool shiftKey { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool altKey { get; internal set; }
        public bool commandKey { get; internal set; }
        public bool actionKey => ctrlKey || commandKey;
        internal override bool SkipDisabledElements => true;

        public static T GetPooled(char c, KeyCode keyCode, bool shift = false, bool ctrl = false, bool alt = false, bool command = false)
        {
            T e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.shiftKey = shift;
            e.ctrlKey = ctrl;
            e.altKey = alt;
            e.commandKey = command;
            return e;
        }
    }

    /// <summary>A key was pressed.</summary>
    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    /// <summary>A key was released.</summary>
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    /// <summary>Focus events, with the element that lost or gained the focus in exchange.</summary>
    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; private set; }

        public static T GetPooled(IEventHandler target, Focusable relatedTarget)
        {
            T e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            return e;
        }
    }

    /// <summary>The element is getting the focus.</summary>
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    /// <summary>The element is losing the focus.</summary>
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }

    /// <summary>Sent by a control when its value changes.</summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            ChangeEvent<T> e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    /// <summary>Sent to an element whose layout rectangle changed.</summary>
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            GeometryChangedEvent e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    /// <summary>Sent to each element of a subtree that joins or leaves a panel.</summary>
    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }

        public static T GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            T e = GetPooled();
            e.originPanel = originPanel;
            e.destinationPanel = destinationPanel;
            return e;
        }
    }

    /// <summary>The element joined a panel.</summary>
    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    /// <summary>The element is leaving its panel.</summary>
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    /// <summary>Sent when a style transition ends; the stand-in sends it the frame after a transitioned property changes.</summary>
    public sealed class TransitionEndEvent : EventBase<TransitionEndEvent>
    {
        public override bool bubbles => false;
    }

    /// <summary>The submit action (Enter) on the focused element.</summary>
    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
    {
        internal override bool SkipDisabledElements => true;
    }

    /// <summary>Pointer capture changes.</summary>
    public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public IEventHandler relatedTarget { get; private set; }
        public int pointerId { get; private set; }

        public static T GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
        {
            T e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            e.pointerId = pointerId;
            return e;
        }
    }

    /// <summary>The element captured a pointer.</summary>
    public sealed class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
    /// <summary>The element lost a pointer's capture.</summary>
    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }
}
