// Stand-in for the XDPaint package (XDPaint.Controllers.InputController): the pointer-input hub of the painters.
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace XDPaint.Controllers
{
    /// <summary>
    /// The scene's paint input hub. While enabled, each frame it raises pointer down (the press frame), hold
    /// (every pressed frame) and up (the release frame) for the left mouse button with the screen position and
    /// pressure (the pen's while it presses, else 1); the PaintManagers paint from these.
    /// </summary>
    public class InputController : MonoBehaviour
    {
        /// <summary>The input controller of the scene (the first one awake).</summary>
        public static InputController Instance { get; private set; }

        public event Action<int, Vector3, float> OnMouseDown;
        public event Action<int, Vector3, float> OnMouseButton;
        public event Action<int, Vector3> OnMouseUp;

        /// <summary>The scene's input controller, made on first need (a PaintManager's Init).</summary>
        internal static InputController Ensure()
        {
            if (Instance == null) new GameObject("InputController").AddComponent<InputController>();
            return Instance;
        }

        private void Awake()
        {
            if (Instance == null) Instance = this;
        }

        private void Update()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            Vector3 position = mouse.position.ReadValue();
            Pen pen = Pen.current;
            float pressure = pen != null && pen.press.isPressed ? pen.pressure.ReadValue() : 1f;
            if (mouse.leftButton.wasPressedThisFrame) OnMouseDown?.Invoke(0, position, pressure);
            if (mouse.leftButton.isPressed) OnMouseButton?.Invoke(0, position, pressure);
            if (mouse.leftButton.wasReleasedThisFrame) OnMouseUp?.Invoke(0, position);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
