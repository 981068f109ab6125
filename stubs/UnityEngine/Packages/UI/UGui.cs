// Stand-in for Unity's uGUI package (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): components
// keep their values and raise their events; nothing is drawn and no pointer reaches them (the program's UI is
// UI Toolkit).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>A list of parameterless listeners.</summary>
    public class UnityEvent
    {
        readonly List<Action> listeners = new List<Action>();

        public void AddListener(Action call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (Action a in listeners.ToArray()) a();
        }
    }

    /// <summary>A list of listeners taking one argument.</summary>
    public class UnityEvent<T0>
    {
        readonly List<Action<T0>> listeners = new List<Action<T0>>();

        public void AddListener(Action<T0> call)
        {
            listeners.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (Action<T0> a in listeners.ToArray()) a(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the uGUI components.</summary>
    public class UIBehaviour : MonoBehaviour
    {
    }

    /// <summary>uGUI event system. <see cref="current"/> is the last one enabled; it sees no uGUI object under
    /// the pointer, since the stand-in has no uGUI raycaster.</summary>
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        void OnEnable()
        {
            current = this;
        }

        void OnDisable()
        {
            if (current == this) current = null;
        }

        public bool IsPointerOverGameObject()
        {
            return false;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    /// <summary>A drawable uGUI element on a <see cref="RectTransform"/>.</summary>
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        /// <summary>The element's RectTransform, added to the GameObject when it has none yet.</summary>
        public RectTransform rectTransform => gameObject.GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();

        protected virtual void Awake()
        {
            if (gameObject.GetComponent<RectTransform>() == null) gameObject.AddComponent<RectTransform>();
        }
    }

    /// <summary>Graphic that a mask can clip.</summary>
    public class MaskableGraphic : Graphic
    {
    }

    /// <summary>Shows a texture.</summary>
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>Shows a sprite or a plain colour.</summary>
    public class Image : MaskableGraphic
    {
    }

    /// <summary>Shows a string (not drawn).</summary>
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    /// <summary>Base of the interactive uGUI controls.</summary>
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    /// <summary>Push button; <see cref="onClick"/> runs its listeners when clicked.</summary>
    public class Button : Selectable
    {
        /// <summary>Event type of <see cref="onClick"/>.</summary>
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>On/off switch; setting <see cref="isOn"/> to a new value raises <see cref="onValueChanged"/>.</summary>
    public class Toggle : Selectable
    {
        /// <summary>Event type of <see cref="onValueChanged"/>.</summary>
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        bool on = true;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    /// <summary>Value between <see cref="minValue"/> and <see cref="maxValue"/>; a change raises <see cref="onValueChanged"/>.</summary>
    public class Slider : Selectable
    {
        /// <summary>Event type of <see cref="onValueChanged"/>.</summary>
        public class SliderEvent : UnityEvent<float>
        {
        }

        float current;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get { return current; }
            set
            {
                float v = Mathf.Clamp(value, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    /// <summary>Resizes its RectTransform to an aspect ratio, applied whenever a value changes and each frame.</summary>
    public class AspectRatioFitter : UIBehaviour
    {
        /// <summary>How the size is derived from the ratio.</summary>
        public enum AspectMode
        {
            None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent
        }

        AspectMode mode;
        float ratio = 1f;

        public AspectMode aspectMode
        {
            get { return mode; }
            set { mode = value; Apply(); }
        }

        /// <summary>Width divided by height.</summary>
        public float aspectRatio
        {
            get { return ratio; }
            set { ratio = value; Apply(); }
        }

        void Update()
        {
            Apply();
        }

        void Apply()
        {
            RectTransform rt = gameObject.GetComponent<RectTransform>();
            if (rt == null || mode == AspectMode.None || ratio <= 0f) return;
            if (mode == AspectMode.WidthControlsHeight)
            {
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, rt.rect.width / ratio);
                return;
            }
            if (mode == AspectMode.HeightControlsWidth)
            {
                rt.sizeDelta = new Vector2(rt.rect.height * ratio, rt.sizeDelta.y);
                return;
            }
            RectTransform parent = rt.parent as RectTransform;
            Vector2 ps = parent != null ? parent.rect.size : new Vector2(Screen.width, Screen.height);
            bool widthLimits = (ps.x / Mathf.Max(ps.y, 1e-6f) > ratio) == (mode == AspectMode.EnvelopeParent);
            Vector2 size = widthLimits ? new Vector2(ps.x, ps.x / ratio) : new Vector2(ps.y * ratio, ps.y);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size - ps;
        }
    }
}
