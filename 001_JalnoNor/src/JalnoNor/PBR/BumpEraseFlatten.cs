using UnityEngine;

#pragma warning disable 1591

namespace JalnoNor.PBR
{
    /// <summary>
    /// Setting for the Erase tool on bump channels - whether erasing flattens the channel
    /// back to its neutral colour instead of carving a transparent hole.
    /// </summary>
    public class BumpEraseFlatten : MonoBehaviour
    {
        public bool flattenInsteadOfCarve = true;

        /// <summary>
        /// Passed through to ChannelWriteColor to choose how the neutral colour is encoded before
        /// painting.
        /// </summary>
        public bool compensateColorSpace = true;

        /// <summary>
        /// Whether Erase should paint the channel's flat default colour instead of its
        /// ordinary transparent erase.
        /// </summary>
        public bool ShouldFlatten()
        {
            return flattenInsteadOfCarve;
        }

        /// <summary>
        /// The colour Erase paints <paramref name="ch"/> back to: the channel's neutral colour,
        /// encoded for the current color-space compensation setting. Only meaningful when
        /// ShouldFlatten() is true.
        /// </summary>
        public Color FlatColorFor(PaintChannel ch)
        {
            // The neutral colour's alpha is dropped; only r, g and b reach the write colour.
            var c = PaintEngine.GetChannelNeutralColor(ch);
            return WearToolPreset.ChannelWriteColor(c.r, c.g, c.b, compensateColorSpace);
        }
    }
}
