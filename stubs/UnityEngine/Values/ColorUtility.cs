// Stand-in for the Unity engine (UnityEngine.ColorUtility): HTML colour strings.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>Conversion between colours and HTML strings.</summary>
    public static class ColorUtility
    {
        private static readonly Dictionary<string, Color32> Named = new Dictionary<string, Color32>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", new Color32(255, 0, 0, 255) },
            { "cyan", new Color32(0, 255, 255, 255) },
            { "aqua", new Color32(0, 255, 255, 255) },
            { "blue", new Color32(0, 0, 255, 255) },
            { "darkblue", new Color32(0, 0, 160, 255) },
            { "lightblue", new Color32(173, 216, 230, 255) },
            { "purple", new Color32(128, 0, 128, 255) },
            { "yellow", new Color32(255, 255, 0, 255) },
            { "lime", new Color32(0, 255, 0, 255) },
            { "fuchsia", new Color32(255, 0, 255, 255) },
            { "magenta", new Color32(255, 0, 255, 255) },
            { "white", new Color32(255, 255, 255, 255) },
            { "silver", new Color32(192, 192, 192, 255) },
            { "grey", new Color32(128, 128, 128, 255) },
            { "gray", new Color32(128, 128, 128, 255) },
            { "black", new Color32(0, 0, 0, 255) },
            { "orange", new Color32(255, 165, 0, 255) },
            { "brown", new Color32(165, 42, 42, 255) },
            { "maroon", new Color32(128, 0, 0, 255) },
            { "green", new Color32(0, 128, 0, 255) },
            { "olive", new Color32(128, 128, 0, 255) },
            { "navy", new Color32(0, 0, 128, 255) },
            { "teal", new Color32(0, 128, 128, 255) }
        };

        /// <summary>"RRGGBB" in upper-case hex.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        /// <summary>"RRGGBBAA" in upper-case hex.</summary>
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }

        /// <summary>Parses "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }
            string s = htmlString.Trim();
            if (s[0] != '#')
            {
                if (Named.TryGetValue(s, out Color32 named))
                {
                    color = named;
                    return true;
                }
                return false;
            }
            s = s.Substring(1);
            if (s.Length == 3 || s.Length == 4)
            {
                var expanded = new char[s.Length * 2];
                for (int i = 0; i < s.Length; i++)
                {
                    expanded[i * 2] = s[i];
                    expanded[i * 2 + 1] = s[i];
                }
                s = new string(expanded);
            }
            if (s.Length != 6 && s.Length != 8)
            {
                return false;
            }
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }
            if (s.Length == 6)
            {
                v = (v << 8) | 0xFF;
            }
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
