// Stand-in for the Unity Input System package (UnityEngine.InputSystem controls): button, axis, key and
// vector controls whose state the host sets and that advances once per frame.
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>Base of every control: a named part of a device.</summary>
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }

        /// <summary>Moves the value the host set into the frame's state; called once at the start of each frame.</summary>
        internal virtual void Advance()
        {
        }

        /// <summary>Drops the control back to its default state at once.</summary>
        internal virtual void ResetState()
        {
        }

        public override string ToString()
        {
            return (device != null ? device.name + "/" : "") + name;
        }
    }

    /// <summary>Control with a value of type <typeparamref name="TValue"/>.</summary>
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        /// <summary>The value as of the current frame.</summary>
        public abstract TValue ReadValue();

        /// <summary>Reads this control's value as it was when <paramref name="eventPtr"/> was recorded;
        /// false when the event carries no state of this control.</summary>
        public bool ReadValueFromEvent(InputEventPtr eventPtr, out TValue value)
        {
            object boxed;
            if (eventPtr.values != null && eventPtr.values.TryGetValue(this, out boxed) && boxed is TValue v)
            {
                value = v;
                return true;
            }
            value = default(TValue);
            return false;
        }

        /// <summary>The value the host set last, before the frame picks it up.</summary>
        internal abstract object PendingValue { get; }
    }

    /// <summary>Single float control (pressure, one axis of a stick).</summary>
    public class AxisControl : InputControl<float>
    {
        float pending;
        float current;

        public override float ReadValue()
        {
            return current;
        }

        internal override object PendingValue => pending;

        internal virtual void SetValue(float value)
        {
            pending = value;
        }

        internal override void Advance()
        {
            current = pending;
        }

        internal override void ResetState()
        {
            pending = current = 0f;
        }
    }

    /// <summary>Button: pressed at or above 0.5. <see cref="wasPressedThisFrame"/> and
    /// <see cref="wasReleasedThisFrame"/> are true only in the frame after the host's press or release.</summary>
    public class ButtonControl : AxisControl
    {
        bool pendingDown;
        bool pendingUp;
        bool rawPressed;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal override void SetValue(float value)
        {
            base.SetValue(value);
            bool down = value >= 0.5f;
            if (down && !rawPressed) pendingDown = true;
            if (!down && rawPressed) pendingUp = true;
            rawPressed = down;
        }

        internal override void Advance()
        {
            base.Advance();
            isPressed = rawPressed;
            wasPressedThisFrame = pendingDown;
            wasReleasedThisFrame = pendingUp;
            pendingDown = pendingUp = false;
        }

        internal override void ResetState()
        {
            base.ResetState();
            rawPressed = isPressed = wasPressedThisFrame = wasReleasedThisFrame = pendingDown = pendingUp = false;
        }
    }

    /// <summary>One key of a keyboard.</summary>
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Two-axis control (position, delta, scroll).</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 pending;
        Vector2 current;

        /// <summary>When set, the value is a per-frame amount: it goes back to zero after the frame that reported it.</summary>
        internal bool perFrame;

        public override Vector2 ReadValue()
        {
            return current;
        }

        internal override object PendingValue => pending;

        internal void SetValue(Vector2 value)
        {
            pending = value;
        }

        internal void AddValue(Vector2 amount)
        {
            pending += amount;
        }

        internal override void Advance()
        {
            current = pending;
            if (perFrame) pending = Vector2.zero;
        }

        internal override void ResetState()
        {
            pending = current = Vector2.zero;
        }
    }
}
