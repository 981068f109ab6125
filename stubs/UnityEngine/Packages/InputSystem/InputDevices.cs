// Stand-in for the Unity Input System package (UnityEngine.InputSystem devices): one keyboard, mouse and pen
// whose state the host sets through the public Press/Release/Move/Scroll methods; the state reaches the
// controls at the start of the next frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>An input device: a set of controls that the input system advances each frame.</summary>
    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> controls = new List<InputControl>();

        /// <summary>Whether the device is in <see cref="InputSystem.devices"/>.</summary>
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public int deviceId { get; internal set; }

        /// <summary>Set when the host changed a control since the last frame; the frame then raises an input event.</summary>
        internal bool changed;

        protected InputDevice()
        {
            device = this;
        }

        protected T Add<T>(T control, string controlName) where T : InputControl
        {
            control.name = controlName;
            control.displayName = controlName;
            control.device = this;
            controls.Add(control);
            return control;
        }

        internal override void Advance()
        {
            foreach (InputControl c in controls) c.Advance();
        }

        internal override void ResetState()
        {
            foreach (InputControl c in controls) c.ResetState();
        }

        protected void SetButton(ButtonControl button, bool down)
        {
            button.SetValue(down ? 1f : 0f);
            changed = true;
        }
    }

    /// <summary>A keyboard; the host presses and releases keys with <see cref="Press"/> and <see cref="Release"/>.</summary>
    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys;

        public static Keyboard current => InputSystem.keyboard;

        public Keyboard()
        {
            name = displayName = "Keyboard";
            Key[] all = (Key[])System.Enum.GetValues(typeof(Key));
            keys = new KeyControl[(int)Key.OEM5 + 1];
            foreach (Key k in all)
            {
                if (k != Key.None && keys[(int)k] == null) keys[(int)k] = Add(new KeyControl { keyCode = k }, k.ToString());
            }
        }

        public KeyControl this[Key key] => keys[(int)key];

        /// <summary>Host: holds a key down from the next frame on.</summary>
        public void Press(Key key)
        {
            SetButton(this[key], true);
        }

        /// <summary>Host: lets a key go from the next frame on.</summary>
        public void Release(Key key)
        {
            SetButton(this[key], false);
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl quoteKey => this[Key.Quote];
        public KeyControl semicolonKey => this[Key.Semicolon];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftCommandKey => this[Key.LeftMeta];
        public KeyControl rightCommandKey => this[Key.RightMeta];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
    }

    /// <summary>A device with a screen position: mouse, pen, touch.</summary>
    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public ButtonControl press { get; }

        /// <summary>The pointer the host moved or pressed last (the mouse until the pen is used).</summary>
        public static Pointer current => InputSystem.lastPointer;

        protected Pointer()
        {
            position = Add(new Vector2Control(), "position");
            press = Add(new ButtonControl(), "press");
        }

        /// <summary>Host: moves the pointer to a screen position (pixels, origin bottom-left).</summary>
        public void Move(Vector2 screenPosition)
        {
            position.SetValue(screenPosition);
            changed = true;
            InputSystem.lastPointer = this;
        }
    }

    /// <summary>A mouse; buttons 0 left, 1 right, 2 middle.</summary>
    public class Mouse : Pointer
    {
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        /// <summary>Scroll of this frame (reset after the frame).</summary>
        public Vector2Control scroll { get; }

        public static new Mouse current => InputSystem.mouse;

        public Mouse()
        {
            name = displayName = "Mouse";
            leftButton = Add(new ButtonControl(), "leftButton");
            rightButton = Add(new ButtonControl(), "rightButton");
            middleButton = Add(new ButtonControl(), "middleButton");
            scroll = Add(new Vector2Control { perFrame = true }, "scroll");
        }

        ButtonControl Button(int button)
        {
            return button == 1 ? rightButton : button == 2 ? middleButton : leftButton;
        }

        /// <summary>Host: holds a mouse button (0 left, 1 right, 2 middle) down from the next frame on.</summary>
        public void Press(int button)
        {
            SetButton(Button(button), true);
            if (button == 0) SetButton(press, true);
            InputSystem.lastPointer = this;
        }

        /// <summary>Host: lets a mouse button go from the next frame on.</summary>
        public void Release(int button)
        {
            SetButton(Button(button), false);
            if (button == 0) SetButton(press, false);
        }

        /// <summary>Host: scrolls by an amount reported in the next frame only.</summary>
        public void Scroll(Vector2 amount)
        {
            scroll.AddValue(amount);
            changed = true;
        }
    }

    /// <summary>A pen tablet: tip (<see cref="Pointer.press"/>), pressure, barrel buttons, eraser and hover range.</summary>
    public class Pen : Pointer
    {
        public ButtonControl tip => press;
        public AxisControl pressure { get; }
        public ButtonControl firstBarrelButton { get; }
        public ButtonControl secondBarrelButton { get; }
        public ButtonControl eraser { get; }
        public ButtonControl inRange { get; }

        public static new Pen current => InputSystem.pen;

        public Pen()
        {
            name = displayName = "Pen";
            pressure = Add(new AxisControl(), "pressure");
            firstBarrelButton = Add(new ButtonControl(), "barrelFirst");
            secondBarrelButton = Add(new ButtonControl(), "barrelSecond");
            eraser = Add(new ButtonControl(), "eraser");
            inRange = Add(new ButtonControl(), "inRange");
        }

        /// <summary>Host: puts the tip down with a pressure in 0..1 (the pen is then in range).</summary>
        public void Press(float pressureValue = 1f)
        {
            SetButton(inRange, true);
            SetButton(press, true);
            pressure.SetValue(Mathf.Clamp01(pressureValue));
            InputSystem.lastPointer = this;
        }

        /// <summary>Host: lifts the tip; the pen stays in range until <see cref="SetInRange"/> says otherwise.</summary>
        public void Release()
        {
            SetButton(press, false);
            pressure.SetValue(0f);
        }

        /// <summary>Host: changes the pressure while the tip is down.</summary>
        public void SetPressure(float pressureValue)
        {
            pressure.SetValue(Mathf.Clamp01(pressureValue));
            changed = true;
        }

        /// <summary>Host: brings the pen into or out of hover range.</summary>
        public void SetInRange(bool hovering)
        {
            SetButton(inRange, hovering);
        }

        /// <summary>Host: presses or releases a barrel button (1 or 2) or, with 0, the eraser.</summary>
        public void SetButton(int button, bool down)
        {
            SetButton(button == 1 ? firstBarrelButton : button == 2 ? secondBarrelButton : eraser, down);
            if (down) InputSystem.lastPointer = this;
        }
    }

    /// <summary>A gamepad (none is attached in the stand-in).</summary>
    public class Gamepad : InputDevice
    {
    }

    /// <summary>A joystick (none is attached in the stand-in).</summary>
    public class Joystick : InputDevice
    {
    }
}
