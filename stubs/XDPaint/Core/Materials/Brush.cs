// Stand-in for the XDPaint package (PaintManager.Brush): the brush values and shape the paint object stamps with.
using System.Linq;
using UnityEngine;

namespace XDPaint.Core.Materials
{
    /// <summary>The brush of a PaintManager: colour, size, hardness, angle and shape texture.</summary>
    public class Brush
    {
        private RenderTexture renderTexture;

        public Color Color { get; private set; } = Color.white;
        public float Size { get; set; } = 1f;
        public float Hardness { get; set; } = 0.9f;
        /// <summary>Rotation of the brush shape in degrees.</summary>
        public float RenderAngle { get; set; }
        /// <summary>The brush shape.</summary>
        public Texture SourceTexture { get; private set; }

        /// <summary>The brush shape at its own resolution (128x128 white when no shape is set).</summary>
        public RenderTexture RenderTexture
        {
            get
            {
                if (renderTexture == null) UpdateRenderTexture();
                return renderTexture;
            }
        }

        public void SetColor(Color color, bool render = true, bool sendToInputController = true)
        {
            Color = color;
        }

        public void SetTexture(Texture texture, bool render = true, bool sendToInputController = true, bool canUpdateRenderTexture = true)
        {
            SourceTexture = texture;
            if (canUpdateRenderTexture) UpdateRenderTexture();
        }

        private void UpdateRenderTexture()
        {
            int w = SourceTexture != null ? SourceTexture.width : 128;
            int h = SourceTexture != null ? SourceTexture.height : 128;
            if (renderTexture != null && (renderTexture.width != w || renderTexture.height != h))
            {
                Pixels.Free(renderTexture);
                renderTexture = null;
            }
            if (renderTexture == null) renderTexture = Pixels.NewTarget(w, h, "BrushRT");
            if (SourceTexture != null) Graphics.Blit(SourceTexture, renderTexture);
            else Pixels.Write(renderTexture, Enumerable.Repeat(Color.white, w * h).ToArray());
        }

        internal void Dispose()
        {
            Pixels.Free(renderTexture);
            renderTexture = null;
        }
    }
}
