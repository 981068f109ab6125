// Stand-in for the XDPaint package (XDPaint.Core.Constants): names the paint shaders would use.
using System;
using System.Collections.Generic;

namespace XDPaint.Core
{
    /// <summary>Constant names of the paint package.</summary>
    public static class Constants
    {
        /// <summary>Names used by the layer-compositing shader.</summary>
        public static class PaintShader
        {
            /// <summary>Every blend mode with the shader keyword that selects it.</summary>
            public static readonly IReadOnlyDictionary<BlendingMode, string> LayerBlendFormat = BuildBlendFormats();

            private static Dictionary<BlendingMode, string> BuildBlendFormats()
            {
                Dictionary<BlendingMode, string> d = new Dictionary<BlendingMode, string>();
                foreach (BlendingMode mode in Enum.GetValues(typeof(BlendingMode)))
                {
                    d[mode] = "XDPAINT_LAYER_BLEND_" + mode.ToString().ToUpperInvariant();
                }
                return d;
            }
        }
    }
}
