// Stand-in for the Unity engine (UnityEngine.GUI / GUIStyle / GUIContent / GUISkin): immediate-mode GUI calls kept as plain calls; nothing is drawn.
namespace UnityEngine
{
    /// <summary>Immediate-mode GUI; the calls draw nothing (no renderer).</summary>
    public static class GUI
    {
        private static GUISkin currentSkin;

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin
        {
            get => currentSkin ??= new GUISkin();
            set => currentSkin = value;
        }

        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Box(Rect position, string text)
        {
        }

        public static void Box(Rect position, GUIContent content)
        {
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }
    }

    /// <summary>Set of styles for the IMGUI controls.</summary>
    public class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    /// <summary>Text colour and background of one style state.</summary>
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    /// <summary>Look of an IMGUI control (values kept).</summary>
    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            // Only these six settings are copied, and normal gets a new state holding the same
            // colour and background; Unity's copy constructor copies the whole style.
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    /// <summary>Text of an IMGUI control.</summary>
    public class GUIContent
    {
        /// <summary>
        /// Each read builds a new empty GUIContent, while Unity's none is one shared static
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent(string.Empty);

        public GUIContent()
        {
            text = string.Empty;
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }
}
