// Stand-in for the Unity engine (UnityEngine.UIElements controls): text elements, buttons, value fields raising
// ChangeEvent, images and scroll views, built as real element trees with Unity's class names; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit controls as plain element trees: values are kept, clamped and reported
    /// through ChangeEvent or callbacks, text size is estimated from character counts, and nothing
    /// is drawn, dragged or opened as a menu.
    /// </summary>
    public enum SliderDirection { Horizontal, Vertical }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    /// <summary>An element that shows a text.</summary>
    public class TextElement : VisualElement
    {
        public static readonly string ussClassName = "unity-text-element";
        private string textValue = string.Empty;

        public TextElement() { AddToClassList(ussClassName); }

        public virtual string text
        {
            get => textValue;
            set { textValue = value ?? string.Empty; InvalidateLayout(); }
        }

        /// <summary>An estimate of the text's size: no font engine, so each character is about half the font size wide.</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            return Measure(textToMeasure, FontSize);
        }

        /// <summary>
        /// Unlike Unity, which measures with the font's glyph metrics, sizes here come from
        /// character counts: "Hello" at font size 20 gives 5 × 20 × 0.55 = 55 wide and one line of
        /// 20 × 1.2 = 24 high.
        /// </summary>
        internal static Vector2 Measure(string s, float fontSize)
        {
            if (string.IsNullOrEmpty(s)) return Vector2.zero;
            string[] lines = s.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.55f, lines.Length * fontSize * 1.2f);
        }

        internal override Vector2 MeasureOwnText() => Measure(textValue, FontSize);
    }

    /// <summary>A text label.</summary>
    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    /// <summary>Something that attaches behaviour to an element.</summary>
    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    /// <summary>Behaviour attached to a target element through its callbacks.</summary>
    public abstract class Manipulator : IManipulator
    {
        private VisualElement targetElement;

        public VisualElement target
        {
            get => targetElement;
            set
            {
                if (targetElement != null) UnregisterCallbacksFromTarget();
                targetElement = value;
                if (targetElement != null) RegisterCallbacksOnTarget();
            }
        }

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    /// <summary>Adds and removes manipulators.</summary>
    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null && manipulator.target == ele) manipulator.target = null;
        }
    }

    /// <summary>Raises clicked when its element gets a ClickEvent (also from a child) or a NavigationSubmitEvent.</summary>
    public class Clickable : Manipulator
    {
        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;

        public Clickable(Action handler) { clicked = handler; }
        public Clickable(Action<EventBase> handler) { clickedWithEventInfo = handler; }

        /// <summary>
        /// Unity's Clickable tracks pointer and mouse press and release on its target and does not
        /// listen for ClickEvent; this stub fires when a ClickEvent or NavigationSubmitEvent
        /// reaches the target.
        /// </summary>
        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<ClickEvent>(OnClick);
            target.RegisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<ClickEvent>(OnClick);
            target.UnregisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        private void OnClick(ClickEvent evt) => Invoke(evt);
        private void OnSubmit(NavigationSubmitEvent evt) => Invoke(evt);

        private void Invoke(EventBase evt)
        {
            if (!target.enabledInHierarchy) return;
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }
    }

    /// <summary>A button; a ClickEvent or NavigationSubmitEvent on it raises clicked through its Clickable.</summary>
    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        private Clickable clickableValue;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => clickableValue;
            set
            {
                this.RemoveManipulator(clickableValue);
                clickableValue = value;
                this.AddManipulator(value);
            }
        }

        public event Action clicked
        {
            add { if (clickableValue == null) clickable = new Clickable((Action)null); clickableValue.clicked += value; }
            remove { if (clickableValue != null) clickableValue.clicked -= value; }
        }
    }

    /// <summary>An element showing a texture.</summary>
    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";
        public Image() { AddToClassList(ussClassName); }
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
    }

    /// <summary>A control with a value that raises ChangeEvent when it changes.</summary>
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    /// <summary>Registers ChangeEvent callbacks on value controls.</summary>
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler h)) return false;
            h.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler h)) return false;
            h.UnregisterCallback(callback);
            return true;
        }
    }

    /// <summary>A labelled field holding a value; setting value in a panel sends ChangeEvent, SetValueWithoutNotify does not.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";
        private TValueType rawValueField;

        protected BaseField(string label, string controlUssClassName, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            AddToClassList(controlUssClassName);
            focusable = true;
            labelElement = new Label();
            labelElement.AddToClassList(labelUssClassName);
            labelElement.AddToClassList(controlUssClassName + "__label");
            this.visualInput = visualInput ?? new VisualElement();
            this.visualInput.AddToClassList(inputUssClassName);
            this.visualInput.AddToClassList(controlUssClassName + "__input");
            hierarchy.Add(this.visualInput);
            this.label = label;
        }

        public Label labelElement { get; }
        internal VisualElement visualInput { get; }

        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value;
                if (string.IsNullOrEmpty(value)) labelElement.RemoveFromHierarchy();
                else if (labelElement.parent == null) hierarchy.Insert(0, labelElement);
            }
        }

        protected TValueType rawValue { get => rawValueField; set => rawValueField = value; }

        /// <summary>What a new value becomes (sliders clamp it).</summary>
        internal virtual TValueType Coerce(TValueType v) => v;

        public virtual TValueType value
        {
            get => rawValueField;
            set
            {
                TValueType v = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(v, rawValueField)) return;
                TValueType previous = rawValueField;
                SetValueWithoutNotify(v);
                if (panel == null) return;
                using (ChangeEvent<TValueType> evt = ChangeEvent<TValueType>.GetPooled(previous, rawValueField))
                {
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            rawValueField = Coerce(newValue);
            InvalidateLayout();
        }
    }

    /// <summary>A checkbox; a click flips its value.</summary>
    public class Toggle : BaseField<bool>
    {
        public new static readonly string ussClassName = "unity-toggle";
        public static readonly string checkmarkUssClassName = ussClassName + "__checkmark";
        public static readonly string textUssClassName = ussClassName + "__text";
        private Label textElement;

        public Toggle() : this(null) { }

        public Toggle(string label) : base(label, ussClassName, null)
        {
            var checkmark = new VisualElement { pickingMode = PickingMode.Ignore };
            checkmark.AddToClassList(checkmarkUssClassName);
            visualInput.Add(checkmark);
            this.AddManipulator(new Clickable(() => value = !value));
        }

        /// <summary>The text right of the checkmark.</summary>
        public string text
        {
            get => textElement?.text;
            set
            {
                if (textElement == null)
                {
                    textElement = new Label { pickingMode = PickingMode.Ignore };
                    textElement.AddToClassList(textUssClassName);
                    visualInput.Add(textElement);
                }
                textElement.text = value;
            }
        }
    }

    /// <summary>A field with a value kept between lowValue and highValue.</summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        public new static readonly string ussClassName = "unity-base-slider";
        public static readonly string dragContainerUssClassName = ussClassName + "__drag-container";
        public static readonly string trackerUssClassName = ussClassName + "__tracker";
        public static readonly string draggerUssClassName = ussClassName + "__dragger";
        private TValueType low, high;

        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize, string controlUssClassName)
            : base(label, controlUssClassName, null)
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(ussClassName + "__input");
            var drag = new VisualElement { pickingMode = PickingMode.Ignore };
            drag.AddToClassList(dragContainerUssClassName);
            var tracker = new VisualElement { pickingMode = PickingMode.Ignore };
            tracker.AddToClassList(trackerUssClassName);
            var dragger = new VisualElement { pickingMode = PickingMode.Ignore };
            dragger.AddToClassList(draggerUssClassName);
            drag.Add(tracker);
            drag.Add(dragger);
            visualInput.Add(drag);
            this.direction = direction;
            this.pageSize = pageSize;
            low = start;
            high = end;
            SetValueWithoutNotify(rawValue);
        }

        /// <summary>
        /// These are only stored. Unlike Unity, no dragger moves, no input field appears, and no
        /// horizontal or vertical variant class is added for the direction.
        /// </summary>
        public SliderDirection direction { get; set; }
        public virtual float pageSize { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }
        public TValueType lowValue { get => low; set { low = value; SetValueWithoutNotify(rawValue); } }
        public TValueType highValue { get => high; set { high = value; SetValueWithoutNotify(rawValue); } }

        internal override TValueType Coerce(TValueType v)
        {
            TValueType min = low.CompareTo(high) <= 0 ? low : high, max = low.CompareTo(high) <= 0 ? high : low;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    /// <summary>A float slider clamped to its range.</summary>
    public class Slider : BaseSlider<float>
    {
        public new static readonly string ussClassName = "unity-slider";
        public Slider() : this(null) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize, ussClassName) { }
    }

    /// <summary>An int slider clamped to its range.</summary>
    public class SliderInt : BaseSlider<int>
    {
        public new static readonly string ussClassName = "unity-slider-int";
        public SliderInt() : this(null) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize, ussClassName) { }
    }

    /// <summary>Placeholder and edit settings of a text field.</summary>
    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
        bool isReadOnly { get; set; }
        int maxLength { get; set; }
        bool multiline { get; set; }
    }

    /// <summary>A text input; its value is its text, cut to maxLength.</summary>
    public class TextField : BaseField<string>, ITextEdition
    {
        public new static readonly string ussClassName = "unity-text-field";
        private int maxLengthValue = -1;

        public TextField() : this(null) { }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null, maxLength, multiline, isPasswordField, maskChar) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar)
            : base(label, ussClassName, new VisualElement { name = "unity-text-input" })
        {
            visualInput.AddToClassList("unity-base-text-field__input");
            this.maxLength = maxLength;
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
            SetValueWithoutNotify(string.Empty);
            RegisterCallback<KeyDownEvent>(TypeCharacter);
        }

        /// <summary>A key's printable character, sent to the focused field, goes at the end of its text (no caret is kept).</summary>
        private void TypeCharacter(KeyDownEvent evt)
        {
            // Only printable characters reach the text. Backspace, Delete and Enter carry control
            // characters. Unlike Unity's field, typing never removes text, and a multiline field
            // never gets a new line from a key.
            if (!isReadOnly && !char.IsControl(evt.character)) value += evt.character;
        }

        public string text { get => value; set => this.value = value; }
        /// <summary>The caret, always after the last character (typing appends).</summary>
        public int cursorIndex => value?.Length ?? 0;
        /// <summary>
        /// Stored only. In Unity a delayed field updates its value on Enter or loss of focus. Here
        /// each typed character changes the value at once and, when the field is in a panel, sends
        /// a ChangeEvent.
        /// </summary>
        public bool isDelayed { get; set; }
        public bool multiline { get; set; }
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; }
        public string placeholder { get; set; }
        public bool hidePlaceholderOnFocus { get; set; }
        public ITextEdition textEdition => this;
        public int maxLength { get => maxLengthValue; set { maxLengthValue = value; SetValueWithoutNotify(rawValue); } }

        /// <summary>Selects the whole text; the stand-in keeps no selection.</summary>
        public void SelectAll() { }

        internal override string Coerce(string v)
        {
            v ??= string.Empty;
            return maxLengthValue >= 0 && v.Length > maxLengthValue ? v.Substring(0, maxLengthValue) : v;
        }

        internal override Vector2 MeasureOwnText()
        {
            Vector2 s = TextElement.Measure(rawValue, FontSize);
            return new Vector2(s.x, Math.Max(s.y, FontSize * 1.2f));
        }
    }

    /// <summary>A field choosing one string of a list.</summary>
    public class DropdownField : BaseField<string>
    {
        public new static readonly string ussClassName = "unity-base-popup-field";

        public DropdownField() : this(null) { }
        public DropdownField(string label) : this(label, null, -1) { }
        public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }
        public DropdownField(List<string> choices, string defaultValue) : this(null, choices, defaultValue) { }
        public DropdownField(string label, List<string> choices, string defaultValue) : this(label, choices, -1) { SetValueWithoutNotify(defaultValue); }

        /// <summary>
        /// No click or submit handling is registered, so unlike Unity's dropdown no choice menu
        /// ever opens. The value changes only through value, index or SetValueWithoutNotify.
        /// </summary>
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label, ussClassName, null)
        {
            this.choices = choices ?? new List<string>();
            if (defaultIndex >= 0 && defaultIndex < this.choices.Count) SetValueWithoutNotify(this.choices[defaultIndex]);
        }

        public List<string> choices { get; set; }

        public int index
        {
            get => choices != null && value != null ? choices.IndexOf(value) : -1;
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }

        public string text => value;

        internal override Vector2 MeasureOwnText() => TextElement.Measure(rawValue, FontSize);
    }

    /// <summary>A scroll bar: a value between lowValue and highValue.</summary>
    public class Scroller : VisualElement
    {
        /// <summary>
        /// Unlike Unity's scroller, which holds a slider and two arrow buttons, this one has no
        /// child elements and moves only when value is set.
        /// </summary>
        public static readonly string ussClassName = "unity-scroller";
        private float valueField, low, high;
        internal Func<float> dynamicHigh;

        public Scroller() : this(0f, 0f, null) { }

        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            AddToClassList(ussClassName);
            low = lowValue;
            high = highValue;
            this.valueChanged = valueChanged;
            this.direction = direction;
        }

        public event Action<float> valueChanged;
        internal float rawValue => valueField;
        public SliderDirection direction { get; set; }
        public float lowValue { get => low; set => low = value; }
        public float highValue { get => dynamicHigh != null ? dynamicHigh() : high; set => high = value; }

        public float value
        {
            get => Math.Min(valueField, Math.Max(low, highValue));
            set
            {
                float v = Math.Max(low, Math.Min(value, Math.Max(low, highValue)));
                if (v == valueField) return;
                valueField = v;
                InvalidateLayout();
                valueChanged?.Invoke(v);
            }
        }
    }

    /// <summary>A viewport over a content container that moves by the scroll offset.</summary>
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string viewportUssClassName = ussClassName + "__content-viewport";
        public static readonly string contentUssClassName = ussClassName + "__content-container";
        private readonly VisualElement content;

        private sealed class Viewport : VisualElement
        {
            internal ScrollView owner;
            internal override Vector2 FlowOffset => new Vector2(-owner.horizontalScroller.rawValue, -owner.verticalScroller.rawValue);
        }

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            var viewport = new Viewport { owner = this, name = "unity-content-viewport" };
            viewport.AddToClassList(viewportUssClassName);
            viewport.style.flexGrow = 1f;
            viewport.style.overflow = Overflow.Hidden;
            content = new VisualElement { name = "unity-content-container" };
            content.AddToClassList(contentUssClassName);
            content.style.flexShrink = 0f;
            viewport.Add(content);
            hierarchy.Add(viewport);
            contentViewport = viewport;
            verticalScroller = MakeScroller(SliderDirection.Vertical, () => Math.Max(0f, content.layout.height - viewport.layout.height));
            horizontalScroller = MakeScroller(SliderDirection.Horizontal, () => Math.Max(0f, content.layout.width - viewport.layout.width));
            mode = scrollViewMode;
        }

        private Scroller MakeScroller(SliderDirection dir, Func<float> high)
        {
            var s = new Scroller(0f, 0f, null, dir) { dynamicHigh = high };
            s.AddToClassList(ussClassName + (dir == SliderDirection.Vertical ? "__vertical-scroller" : "__horizontal-scroller"));
            s.style.position = Position.Absolute;
            // Unity shows a scroller when the content overflows under the mode and visibility
            // settings. Here both scrollers stay hidden whatever mode and the visibility
            // properties say, though scrollOffset still moves the content.
            s.style.display = DisplayStyle.None;
            hierarchy.Add(s);
            return s;
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set { horizontalScroller.value = value.x; verticalScroller.value = value.y; }
        }

        /// <summary>Scrolls just enough to show <paramref name="child"/>.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child)) return;
            Rect view = contentViewport.worldBound, c = child.worldBound;
            Vector2 o = scrollOffset;
            if (c.y < view.y) o.y -= view.y - c.y;
            else if (c.y + c.height > view.y + view.height) o.y += Math.Min(c.y - view.y, c.y + c.height - view.y - view.height);
            if (c.x < view.x) o.x -= view.x - c.x;
            else if (c.x + c.width > view.x + view.width) o.x += Math.Min(c.x - view.x, c.x + c.width - view.x - view.width);
            scrollOffset = o;
        }
    }

    /// <summary>The root of a cloned UXML tree.</summary>
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
    }
}
