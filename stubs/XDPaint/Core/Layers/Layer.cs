// Stand-in for the XDPaint package: a layer whose pixels stay in a RenderTexture; state changes go to the history.
using UnityEngine;
using XDPaint.States;

namespace XDPaint.Core.Layers
{
    /// <summary>A layer of a PaintManager; its property changes and saved states are undoable.</summary>
    internal sealed class Layer : ILayer
    {
        private readonly StatesController states;
        private bool enabled = true;
        private float opacity = 1f;
        private BlendingMode blendingMode = BlendingMode.Normal;
        private Color[] savedPixels;

        public Layer(string name, RenderTexture renderTexture, StatesController states)
        {
            Name = name;
            RenderTexture = renderTexture;
            this.states = states;
        }

        public string Name { get; set; }
        public RenderTexture RenderTexture { get; }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                bool old = enabled;
                if (old == value) return;
                enabled = value;
                states.Record(() => enabled = old, () => enabled = value);
            }
        }

        public float Opacity
        {
            get { return opacity; }
            set
            {
                float old = opacity;
                value = Mathf.Clamp01(value);
                if (old == value) return;
                opacity = value;
                states.Record(() => opacity = old, () => opacity = value);
            }
        }

        public BlendingMode BlendingMode
        {
            get { return blendingMode; }
            set
            {
                BlendingMode old = blendingMode;
                if (old == value) return;
                blendingMode = value;
                states.Record(() => blendingMode = old, () => blendingMode = value);
            }
        }

        /// <summary>Takes the current pixels as the state undo goes back to, without a history entry.</summary>
        public void TakeBaseline()
        {
            savedPixels = Pixels.Read(RenderTexture);
        }

        public void SaveState()
        {
            Color[] before = savedPixels;
            Color[] after = Pixels.Read(RenderTexture);
            savedPixels = after;
            states.Record(() => Restore(before), () => Restore(after));
        }

        private void Restore(Color[] px)
        {
            if (px == null) return;
            Pixels.Write(RenderTexture, px);
            savedPixels = px;
        }
    }
}
