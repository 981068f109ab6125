using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// A texture style.
    /// Implement <see cref="Generate"/> and return a field: a float[] of
    /// width*height values 0..1, row-major and top-down (canvas orientation),
    /// not Unity's bottom-up row order.
    /// </summary>
    public abstract class TfGenerator : MonoBehaviour
    {
        // Identity + preset defaults + optional knobs.

        public string id = "unnamed";
        public string label = "Unnamed";
        public double defaultContrast = 1.0;
        public double defaultMidpoint = 0.5;     // gain pivot (see TfField.ApplyContrast)
        public string defaultPalette = "none";
        public double defaultGrain = 0.0;        // overall grain amount, 0 = off

        public List<TfOption> options = new List<TfOption>();

        /// <summary>
        /// Must return width*height values. Values outside 0..1 are clamped later at the colour and
        /// grayscale stages.
        /// </summary>
        public abstract float[] Generate(int width, int height, TfParams p);
    }
}
