// Stand-in for the XDPaint package (XDPaint.Core.Layers.ILayer): one paint layer.
using UnityEngine;

namespace XDPaint.Core.Layers
{
    /// <summary>A paint layer: its pixels live in <see cref="RenderTexture"/>.</summary>
    public interface ILayer
    {
        string Name { get; set; }
        bool Enabled { get; set; }
        float Opacity { get; set; }
        BlendingMode BlendingMode { get; set; }
        RenderTexture RenderTexture { get; }

        /// <summary>Records the layer's current pixels as an undoable state.</summary>
        void SaveState();
    }
}
