// Stand-in for the Unity Input System package (UnityEngine.InputSystem.InputSystem): the device list, the
// per-frame update (run at the start of each frame of the stand-in's player loop) and the change/event callbacks.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>What happened to a device in <see cref="InputSystem.onDeviceChange"/>.</summary>
    public enum InputDeviceChange
    {
        Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset
    }

    /// <summary>The input system: one keyboard, mouse and pen, advanced once per frame.</summary>
    public static class InputSystem
    {
        static readonly List<InputDevice> all = new List<InputDevice>();

        internal static readonly Keyboard keyboard = Register(new Keyboard());
        internal static readonly Mouse mouse = Register(new Mouse());
        internal static readonly Pen pen = Register(new Pen());
        internal static Pointer lastPointer = mouse;

        static InputSystem()
        {
            EngineLoop.EarlyUpdate += Update;
        }

        static T Register<T>(T device) where T : InputDevice
        {
            device.added = true;
            device.deviceId = all.Count + 1;
            all.Add(device);
            return device;
        }

        public static IReadOnlyList<InputDevice> devices => all;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        /// <summary>Raised for each device the host changed, once per frame, before the frame's state is taken.</summary>
        public static event Action<InputEventPtr, InputDevice> onEvent;

        public static void EnableDevice(InputDevice device)
        {
            if (device == null || device.enabled) return;
            device.enabled = true;
            onDeviceChange?.Invoke(device, InputDeviceChange.Enabled);
        }

        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false)
        {
            if (device == null || !device.enabled) return;
            device.enabled = false;
            device.ResetState();
            onDeviceChange?.Invoke(device, InputDeviceChange.Disabled);
        }

        /// <summary>Releases every control of the device at once (held keys stop reading as pressed).</summary>
        public static void ResetDevice(InputDevice device, bool alsoResetDontResetControls = false)
        {
            if (device == null) return;
            device.ResetState();
            device.changed = false;
            onDeviceChange?.Invoke(device, InputDeviceChange.SoftReset);
        }

        /// <summary>Takes what the host set since the last frame into the controls' frame state.</summary>
        public static void Update()
        {
            foreach (InputDevice device in all)
            {
                if (!device.enabled)
                {
                    device.changed = false;
                    continue;
                }
                if (device.changed && onEvent != null)
                {
                    var values = new Dictionary<InputControl, object>();
                    foreach (InputControl c in device.controls)
                    {
                        if (c is InputControl<float> f) values[c] = f.PendingValue;
                        else if (c is InputControl<Vector2> v) values[c] = v.PendingValue;
                    }
                    onEvent(new InputEventPtr(StateEvent.Type, device.deviceId, values), device);
                }
                device.changed = false;
                device.Advance();
            }
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Handle to one recorded input event: its type and the device state it carried.</summary>
    public struct InputEventPtr
    {
        internal readonly Dictionary<InputControl, object> values;

        internal InputEventPtr(int eventType, int device, Dictionary<InputControl, object> state)
        {
            type = eventType;
            deviceId = device;
            values = state;
        }

        /// <summary>Four-character code of the event kind (<see cref="StateEvent.Type"/> or <see cref="DeltaStateEvent.Type"/>).</summary>
        public int type { get; }
        public int deviceId { get; }
    }

    /// <summary>Event carrying a device's full state.</summary>
    public static class StateEvent
    {
        public const int Type = 0x53544154;
    }

    /// <summary>Event carrying part of a device's state.</summary>
    public static class DeltaStateEvent
    {
        public const int Type = 0x444C5441;
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>UI input module that feeds the Input System's pointers to the event system (kept, not run).</summary>
    public class InputSystemUIInputModule : EventSystems.UIBehaviour
    {
    }
}
