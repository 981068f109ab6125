// Stand-in for the XDPaint package (XDPaint.Controllers.InputController): the pointer-input hub of the painters.
using System;
using UnityEngine;

namespace XDPaint.Controllers
{
    /// <summary>
    /// The scene's paint input hub. Its events carry pointer down/hold/up (finger id, screen position,
    /// pressure); this stand-in paints no strokes, so nothing feeds them.
    /// </summary>
    public class InputController : MonoBehaviour
    {
        /// <summary>The input controller of the scene (the first one awake).</summary>
        public static InputController Instance { get; private set; }

        public event Action<int, Vector3, float> OnMouseDown;
        public event Action<int, Vector3, float> OnMouseButton;
        public event Action<int, Vector3> OnMouseUp;

        private void Awake()
        {
            if (Instance == null) Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
