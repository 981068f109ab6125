// Stand-in for the Unity engine (UnityEngine.UIElements styles): inline style values kept and read back; nothing drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Overflow { Visible, Hidden }
    public enum Visibility { Visible, Hidden }
    public enum TextOverflow { Clip, Ellipsis }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum TimeUnit { Second, Millisecond }

    /// <summary>A length in pixels or percent of the parent's size.</summary>
    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        /// <summary>Pixels, with percent taken of <paramref name="basis"/>.</summary>
        internal float Resolve(float basis) => unit == LengthUnit.Percent ? basis * value / 100f : value;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    /// <summary>An angle with its unit.</summary>
    public struct Angle
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public float ToDegrees() => unit switch
        {
            AngleUnit.Gradian => value * 0.9f,
            AngleUnit.Radian => value * 180f / (float)Math.PI,
            AngleUnit.Turn => value * 360f,
            _ => value,
        };
        public static implicit operator Angle(float value) => new Angle(value);
    }

    /// <summary>A duration with its unit.</summary>
    public struct TimeValue
    {
        public float value { get; set; }
        public TimeUnit unit { get; set; }
        public TimeValue(float value) : this(value, TimeUnit.Second) { }
        public TimeValue(float value, TimeUnit unit) { this.value = value; this.unit = unit; }
        public static implicit operator TimeValue(float value) => new TimeValue(value);
    }

    /// <summary>A translation; x and y may be percentages of the element's size.</summary>
    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    /// <summary>A rotation by an angle around an axis.</summary>
    public struct Rotate
    {
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        public Rotate(Angle angle) { this.angle = angle; axis = new Vector3(0f, 0f, 1f); }
        public Rotate(Angle angle, Vector3 axis) { this.angle = angle; this.axis = axis; }
    }

    /// <summary>A scale factor per axis.</summary>
    public struct Scale
    {
        public Vector3 value { get; set; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
        public Scale(Vector3 scale) { value = scale; }
    }

    public enum BackgroundSizeType { Length, Cover, Contain }

    /// <summary>The size of a background image.</summary>
    public struct BackgroundSize
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }
        public BackgroundSize(Length sizeX, Length sizeY) { sizeType = BackgroundSizeType.Length; x = sizeX; y = sizeY; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = default; y = default; }
    }

    /// <summary>The image of a background: a texture or a render texture.</summary>
    public struct Background
    {
        public Texture2D texture { get; set; }
        public RenderTexture renderTexture { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
        public static implicit operator Background(Texture2D t) => FromTexture2D(t);
    }

    /// <summary>A length style value or keyword.</summary>
    public struct StyleLength
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
    }

    /// <summary>A float style value or keyword.</summary>
    public struct StyleFloat
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    /// <summary>An int style value or keyword.</summary>
    public struct StyleInt
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
        public static implicit operator StyleInt(int v) => new StyleInt(v);
    }

    /// <summary>A colour style value or keyword.</summary>
    public struct StyleColor
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    /// <summary>An enum style value; compares equal to a plain enum value when set to it.</summary>
    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public bool Equals(StyleEnum<T> other) => keyword == other.keyword && EqualityComparer<T>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && Equals(o);
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
    }

    /// <summary>A background image style value or keyword.</summary>
    public struct StyleBackground
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
    }

    /// <summary>A font style value or keyword.</summary>
    public struct StyleFont
    {
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(k);
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
    }

    /// <summary>A translate style value or keyword.</summary>
    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    /// <summary>A rotate style value or keyword.</summary>
    public struct StyleRotate
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    /// <summary>A scale style value or keyword.</summary>
    public struct StyleScale
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    /// <summary>A background size style value or keyword.</summary>
    public struct StyleBackgroundSize
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
    }

    /// <summary>A list style value (e.g. transition durations) or keyword.</summary>
    public struct StyleList<T>
    {
        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleList(List<T> v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleList<T>(StyleKeyword k) => new StyleList<T>(k);
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
    }

    /// <summary>The inline style of an element.</summary>
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength fontSize { get; set; }
        StyleFont unityFont { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleTranslate translate { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
    }

    /// <summary>
    /// Inline style storage: set values are kept by property name; StyleKeyword.Null clears one. A property not set inline
    /// reads the value a style-sheet rule of one of the element's classes gives it (the stand-in has no separate computed style).
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        /// <summary>The `.class { ... }` rules of the style sheets the documents name: class, then property name to value.</summary>
        internal static readonly Dictionary<string, Dictionary<string, object>> classRules = new Dictionary<string, Dictionary<string, object>>();

        private readonly VisualElement owner;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(ReferenceEqualityComparer.Instance);

        internal InlineStyle(VisualElement owner) { this.owner = owner; }

        /// <summary>Keys are the property names the compiler passes (interned literals), so they compare by reference.</summary>
        private T Get<T>(Func<StyleKeyword, T> unset, [CallerMemberName] string name = null)
        {
            if (values.Count != 0 && values.TryGetValue(name, out object v)) return (T)v;
            // In Unity, element.style holds only inline values, and style-sheet values show up
            // only in resolvedStyle. This stub returns a class rule's value from the inline getter
            // as if it had been set inline. A rule value whose type is not T is passed over.
            return classRules.Count != 0 && owner.ClassRuleValue(name) is T r ? r : unset(StyleKeyword.Null);
        }

        private void Set(object v, StyleKeyword keyword, [CallerMemberName] string name = null)
        {
            // Initial clears the inline value just as Null does, so the property falls back to a
            // class rule or, failing that, to the Null keyword. In Unity, Initial stays set inline
            // and gives the property its initial value over any style-sheet rule.
            if (keyword == StyleKeyword.Null || keyword == StyleKeyword.Initial) values.Remove(name);
            else values[name] = v;
            owner.OnStyleChanged(name);
        }

        public StyleEnum<DisplayStyle> display { get => Get(k => new StyleEnum<DisplayStyle>(k)); set => Set(value, value.keyword); }
        public StyleEnum<Position> position { get => Get(k => new StyleEnum<Position>(k)); set => Set(value, value.keyword); }
        public StyleEnum<Visibility> visibility { get => Get(k => new StyleEnum<Visibility>(k)); set => Set(value, value.keyword); }
        public StyleEnum<Overflow> overflow { get => Get(k => new StyleEnum<Overflow>(k)); set => Set(value, value.keyword); }
        public StyleLength width { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength height { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength minWidth { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength minHeight { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength maxWidth { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength maxHeight { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength left { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength top { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength right { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength bottom { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength marginLeft { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength marginTop { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength marginRight { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength marginBottom { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength paddingLeft { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength paddingTop { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength paddingRight { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength paddingBottom { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleFloat borderLeftWidth { get => Get(k => new StyleFloat(k)); set => Set(value, value.keyword); }
        public StyleFloat borderTopWidth { get => Get(k => new StyleFloat(k)); set => Set(value, value.keyword); }
        public StyleFloat borderRightWidth { get => Get(k => new StyleFloat(k)); set => Set(value, value.keyword); }
        public StyleFloat borderBottomWidth { get => Get(k => new StyleFloat(k)); set => Set(value, value.keyword); }
        public StyleColor borderLeftColor { get => Get(k => new StyleColor(k)); set => Set(value, value.keyword); }
        public StyleColor borderTopColor { get => Get(k => new StyleColor(k)); set => Set(value, value.keyword); }
        public StyleColor borderRightColor { get => Get(k => new StyleColor(k)); set => Set(value, value.keyword); }
        public StyleColor borderBottomColor { get => Get(k => new StyleColor(k)); set => Set(value, value.keyword); }
        public StyleLength borderTopLeftRadius { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength borderTopRightRadius { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength borderBottomLeftRadius { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleLength borderBottomRightRadius { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleEnum<FlexDirection> flexDirection { get => Get(k => new StyleEnum<FlexDirection>(k)); set => Set(value, value.keyword); }
        public StyleEnum<Wrap> flexWrap { get => Get(k => new StyleEnum<Wrap>(k)); set => Set(value, value.keyword); }
        public StyleFloat flexGrow { get => Get(k => new StyleFloat(k)); set => Set(value, value.keyword); }
        public StyleFloat flexShrink { get => Get(k => new StyleFloat(k)); set => Set(value, value.keyword); }
        public StyleLength flexBasis { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleEnum<Align> alignItems { get => Get(k => new StyleEnum<Align>(k)); set => Set(value, value.keyword); }
        public StyleEnum<Align> alignSelf { get => Get(k => new StyleEnum<Align>(k)); set => Set(value, value.keyword); }
        public StyleEnum<Justify> justifyContent { get => Get(k => new StyleEnum<Justify>(k)); set => Set(value, value.keyword); }
        public StyleColor color { get => Get(k => new StyleColor(k)); set => Set(value, value.keyword); }
        public StyleColor backgroundColor { get => Get(k => new StyleColor(k)); set => Set(value, value.keyword); }
        public StyleBackground backgroundImage { get => Get(k => new StyleBackground(k)); set => Set(value, value.keyword); }
        public StyleBackgroundSize backgroundSize { get => Get(k => new StyleBackgroundSize(k)); set => Set(value, value.keyword); }
        public StyleColor unityBackgroundImageTintColor { get => Get(k => new StyleColor(k)); set => Set(value, value.keyword); }
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => Get(k => new StyleEnum<ScaleMode>(k)); set => Set(value, value.keyword); }
        public StyleFloat opacity { get => Get(k => new StyleFloat(k)); set => Set(value, value.keyword); }
        public StyleLength fontSize { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleFont unityFont { get => Get(k => new StyleFont(k)); set => Set(value, value.keyword); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get(k => new StyleEnum<FontStyle>(k)); set => Set(value, value.keyword); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get(k => new StyleEnum<TextAnchor>(k)); set => Set(value, value.keyword); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get(k => new StyleEnum<WhiteSpace>(k)); set => Set(value, value.keyword); }
        public StyleEnum<TextOverflow> textOverflow { get => Get(k => new StyleEnum<TextOverflow>(k)); set => Set(value, value.keyword); }
        public StyleLength letterSpacing { get => Get(k => new StyleLength(k)); set => Set(value, value.keyword); }
        public StyleTranslate translate { get => Get(k => new StyleTranslate(k)); set => Set(value, value.keyword); }
        public StyleRotate rotate { get => Get(k => new StyleRotate(k)); set => Set(value, value.keyword); }
        public StyleScale scale { get => Get(k => new StyleScale(k)); set => Set(value, value.keyword); }
        public StyleList<TimeValue> transitionDuration { get => Get(k => new StyleList<TimeValue>(k)); set => Set(value, value.keyword); }
    }

    /// <summary>The computed style values the code reads back.</summary>
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        float paddingBottom { get; }
        float marginLeft { get; }
        float marginRight { get; }
        float marginTop { get; }
        float marginBottom { get; }
        float borderLeftWidth { get; }
        float borderRightWidth { get; }
        float borderTopWidth { get; }
        float borderBottomWidth { get; }
        float opacity { get; }
        float fontSize { get; }
        float flexGrow { get; }
        DisplayStyle display { get; }
        Position position { get; }
        Visibility visibility { get; }
        FlexDirection flexDirection { get; }
        Color color { get; }
        Color backgroundColor { get; }
    }

    /// <summary>Resolved values: the inline style where set, the layout for sizes, Unity's defaults otherwise.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }
        private IStyle s => e.style;
        private float Px(StyleLength v, float basis) => v.keyword == StyleKeyword.Undefined ? v.value.Resolve(basis) : 0f;
        private float ParentWidth => e.parent != null ? e.parent.layout.width : 0f;
        public float width => e.layout.width;
        public float height => e.layout.height;
        public float left => e.layout.x;
        public float top => e.layout.y;
        public float right => Px(s.right, ParentWidth);
        public float bottom => Px(s.bottom, e.parent != null ? e.parent.layout.height : 0f);
        public float paddingLeft => Px(s.paddingLeft, ParentWidth);
        public float paddingRight => Px(s.paddingRight, ParentWidth);
        public float paddingTop => Px(s.paddingTop, ParentWidth);
        public float paddingBottom => Px(s.paddingBottom, ParentWidth);
        public float marginLeft => Px(s.marginLeft, ParentWidth);
        public float marginRight => Px(s.marginRight, ParentWidth);
        public float marginTop => Px(s.marginTop, ParentWidth);
        public float marginBottom => Px(s.marginBottom, ParentWidth);
        public float borderLeftWidth => s.borderLeftWidth.value;
        public float borderRightWidth => s.borderRightWidth.value;
        public float borderTopWidth => s.borderTopWidth.value;
        public float borderBottomWidth => s.borderBottomWidth.value;
        public float opacity => s.opacity.keyword == StyleKeyword.Undefined ? s.opacity.value : 1f;
        public float fontSize => e.FontSize;
        public float flexGrow => s.flexGrow.value;
        public DisplayStyle display => s.display.value;
        public Position position => s.position.value;
        public Visibility visibility => s.visibility.value;
        public FlexDirection flexDirection => s.flexDirection.value;
        public Color color => s.color.keyword == StyleKeyword.Undefined ? s.color.value
            : e.parent != null ? e.parent.resolvedStyle.color : new Color(0f, 0f, 0f, 1f);
        public Color backgroundColor => s.backgroundColor.value;
    }
}
