// Stand-in for the TextMesh Pro package (TMPro): text components keep their values; no glyphs are drawn, and
// textBounds is an estimate from the text and font size.
namespace TMPro
{
    using UnityEngine;

    /// <summary>Horizontal and vertical placement of the text.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight
    }

    /// <summary>Whether lines wrap.</summary>
    public enum TextWrappingModes
    {
        NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap
    }

    /// <summary>A font for TextMesh Pro.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
    }

    /// <summary>TextMesh Pro's project settings: the default font asset the package ships.</summary>
    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset s_DefaultFontAsset;

        /// <summary>The font text components fall back to ("LiberationSans SDF").</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_DefaultFontAsset == null)
                {
                    s_DefaultFontAsset = CreateInstance<TMP_FontAsset>();
                    s_DefaultFontAsset.name = "LiberationSans SDF";
                }
                return s_DefaultFontAsset;
            }
        }
    }

    /// <summary>Base of the TextMesh Pro text components.</summary>
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        /// <summary>Local bounds of the text: a line is fontSize/10 units high and a character about half a
        /// line wide, placed by the alignment around the origin.</summary>
        public Bounds textBounds
        {
            get
            {
                if (string.IsNullOrEmpty(text)) return new Bounds(Vector3.zero, Vector3.zero);
                string[] lines = text.Split('\n');
                int longest = 0;
                foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
                float lineHeight = fontSize * 0.1f;
                var size = new Vector3(longest * lineHeight * 0.5f, lines.Length * lineHeight, 0f);
                int a = (int)alignment;
                float x = a % 3 == 0 ? size.x * 0.5f : a % 3 == 2 ? -size.x * 0.5f : 0f;
                float y = a < 3 ? -size.y * 0.5f : a > 5 ? size.y * 0.5f : 0f;
                return new Bounds(new Vector3(x, y, 0f), size);
            }
        }

        /// <summary>Rebuilds the text mesh; the stand-in has none, so only the bounds (always current) matter.</summary>
        public void ForceMeshUpdate()
        {
        }
    }

    /// <summary>Text in 3D space.</summary>
    public class TextMeshPro : TMP_Text
    {
    }
}
