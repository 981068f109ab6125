// Stand-in for the Unity engine (UnityEngine.Input): legacy input whose state the host sets; "down"/"up" last for the frame after the change.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Legacy input manager. The host calls <see cref="PressKey"/>, <see cref="ReleaseKey"/>, <see cref="PressMouseButton"/>,
    /// <see cref="ReleaseMouseButton"/>, <see cref="Scroll"/> and sets <see cref="mousePosition"/>; the next frame sees the change.
    /// </summary>
    public static class Input
    {
        private static readonly object Gate = new object();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> downPending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> upPending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> downNow = new HashSet<KeyCode>();
        private static HashSet<KeyCode> upNow = new HashSet<KeyCode>();
        private static Vector2 scrollPending;
        private static Vector3 lastMousePosition;
        private static Vector2 mouseDelta;

        static Input()
        {
            EngineLoop.EarlyUpdate += NextFrame;
        }

        /// <summary>Pointer position in screen pixels (origin bottom-left).</summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>Scroll of the current frame.</summary>
        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool anyKey
        {
            get
            {
                lock (Gate)
                {
                    return Held.Count > 0;
                }
            }
        }

        public static bool anyKeyDown
        {
            get
            {
                lock (Gate)
                {
                    return downNow.Count > 0;
                }
            }
        }

        public static void PressKey(KeyCode key)
        {
            lock (Gate)
            {
                if (Held.Add(key))
                {
                    downPending.Add(key);
                }
            }
        }

        public static void ReleaseKey(KeyCode key)
        {
            lock (Gate)
            {
                if (Held.Remove(key))
                {
                    upPending.Add(key);
                }
            }
        }

        public static void PressMouseButton(int button) => PressKey(KeyCode.Mouse0 + button);
        public static void ReleaseMouseButton(int button) => ReleaseKey(KeyCode.Mouse0 + button);

        /// <summary>Adds scroll that the next frame reports in <see cref="mouseScrollDelta"/>.</summary>
        public static void Scroll(Vector2 delta)
        {
            lock (Gate)
            {
                scrollPending += delta;
            }
        }

        public static bool GetKey(KeyCode key)
        {
            lock (Gate)
            {
                return Held.Contains(key);
            }
        }

        public static bool GetKeyDown(KeyCode key)
        {
            lock (Gate)
            {
                return downNow.Contains(key);
            }
        }

        public static bool GetKeyUp(KeyCode key)
        {
            lock (Gate)
            {
                return upNow.Contains(key);
            }
        }

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>Axes of Unity's default input manager: mouse movement (sensitivity 0.1), scroll wheel, arrows/WASD.</summary>
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return mouseDelta.x * 0.1f;
                case "Mouse Y": return mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                // Key axes jump straight to -1, 0 or 1 here, and opposing keys cancel to 0.
                // Unity's GetAxis instead moves keyboard axes toward those values over time, using
                // the input manager's gravity and sensitivity.
                case "Horizontal": return KeyAxis(KeyCode.RightArrow, KeyCode.D) - KeyAxis(KeyCode.LeftArrow, KeyCode.A);
                case "Vertical": return KeyAxis(KeyCode.UpArrow, KeyCode.W) - KeyAxis(KeyCode.DownArrow, KeyCode.S);
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        /// <summary>
        /// In this stub, GetAxisRaw returns the same value as GetAxis. In Unity, GetAxisRaw skips
        /// the smoothing that GetAxis applies to keyboard axes.
        /// </summary>
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        private static float KeyAxis(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;

        /// <summary>Clears every key, button and scroll.</summary>
        public static void ResetInputAxes()
        {
            lock (Gate)
            {
                Held.Clear();
                downPending.Clear();
                upPending.Clear();
                downNow.Clear();
                upNow.Clear();
                scrollPending = Vector2.zero;
                mouseScrollDelta = Vector2.zero;
                mouseDelta = Vector2.zero;
            }
        }

        private static void NextFrame()
        {
            lock (Gate)
            {
                downNow = downPending;
                upNow = upPending;
                downPending = new HashSet<KeyCode>();
                upPending = new HashSet<KeyCode>();
                mouseScrollDelta = scrollPending;
                scrollPending = Vector2.zero;
                Vector3 pos = mousePosition;
                mouseDelta = new Vector2(pos.x - lastMousePosition.x, pos.y - lastMousePosition.y);
                lastMousePosition = pos;
            }
        }
    }
}
