using System.Collections.Generic;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// The palette registry. "none" (gray, dark to light) is first and is what Find falls back to,
    /// so a saved id that no longer exists reads as "none".
    /// </summary>
    public static class TfPalettes
    {
        public static readonly List<TfPalette> All = new List<TfPalette>
        {
            Make("none", "Grayscale", false, 0f, 0x000000, 1f, 0xFFFFFF),
            Make("stone", "Stone", false, 0f, 0x2E2C2A, 0.45f, 0x6E6A64, 0.8f, 0xA8A39A, 1f, 0xD8D3C8),
            Make("earth", "Earth", false, 0f, 0x2A1B10, 0.4f, 0x5C3A21, 0.75f, 0x8E6440, 1f, 0xC29A6B),
            Make("wood", "Wood", false, 0f, 0x4A2A12, 0.5f, 0x8A5A2B, 1f, 0xC8955A),
            Make("rust", "Rust", false, 0f, 0x2B120A, 0.35f, 0x6B2A12, 0.7f, 0xA4501F, 1f, 0xD9893F),
            Make("moss", "Moss", false, 0f, 0x16200E, 0.5f, 0x3F5A22, 1f, 0x9DB25A),
            Make("ocean", "Ocean", false, 0f, 0x041627, 0.45f, 0x0E4C72, 0.8f, 0x3F93B8, 1f, 0xC9EEF5),
            Make("lava", "Lava", false, 0f, 0x0A0202, 0.45f, 0x7A0E05, 0.75f, 0xE0520C, 1f, 0xFFE17A),
            Make("marble", "Marble", false, 0f, 0x3A3D44, 0.3f, 0xB9BCC2, 1f, 0xF4F3EF),
            Make("camo", "Camo", true, 0f, 0x2F3322, 0.33f, 0x4D5433, 0.66f, 0x7A7048, 1f, 0xA89B6E),
        };

        /// <summary>The palette with this id, or the gray "none" palette.</summary>
        public static TfPalette Find(string id)
        {
            int i = IndexOf(id);
            return All[i];
        }

        /// <summary>The palette's position in All, or 0 ("none") when the id is unknown.</summary>
        public static int IndexOf(string id)
        {
            for (int i = 0; i < All.Count; i++)
                if (All[i].id == id) return i;
            return 0;
        }

        // Stops given as (t, 0xRRGGBB) pairs in ascending t.
        static TfPalette Make(string id, string label, bool flat, params float[] stops)
        {
            TfPalette p = new TfPalette(id, label, flat);
            for (int i = 0; i + 1 < stops.Length; i += 2)
            {
                int rgb = (int)stops[i + 1];
                p.stops.Add(new TfPaletteStop(stops[i], (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            }
            return p;
        }
    }
}
