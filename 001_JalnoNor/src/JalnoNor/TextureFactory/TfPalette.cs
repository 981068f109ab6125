/*
 * Holds palette data: a palette is an id, a label, a flat flag and a list of stops, each a
 * position paired with an opaque colour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.TextureFactory
{
    public class TfPaletteStop
    {
        public float t;          // 0..1 position
        public Color32 rgb;

        public TfPaletteStop(float t, byte r, byte g, byte b)
        {
            this.t = t;
            // Alpha is fixed at 255. The colour map reads the first and last stops as the ends, so
            // stops are expected in ascending t.
            this.rgb = new Color32(r, g, b, 255);
        }
    }

    public class TfPalette
    {
        public string id;
        public string label;
        public bool flat;                      // categorical palettes use across-field extent
        public List<TfPaletteStop> stops = new List<TfPaletteStop>();

        public TfPalette(string id, string label, bool flat)
        {
            this.id = id;
            this.label = label;
            this.flat = flat;
        }
    }
}
