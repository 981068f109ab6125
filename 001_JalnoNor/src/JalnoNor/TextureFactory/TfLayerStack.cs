using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Image layers laid over the generated base, bottom to top. Layers are addressed by id so UI
    /// callbacks stay right after a reorder; every change raises OnChanged.
    /// </summary>
    public class TfLayerStack
    {
        public class Layer
        {
            public string id;
            public string name;
            public Texture2D source;
            public bool visible = true;
            public TfBlendMode blend = TfBlendMode.Normal;
            public float opacity = 1f;
        }

        public static readonly string[] BlendModeNames = { "Normal", "Multiply", "Screen", "Overlay", "Add", "Darken", "Lighten" };

        public readonly List<Layer> layers = new List<Layer>();
        public event Action OnChanged;
        int nextId;

        public int Count => layers.Count;

        public string[] GetBlendModeNames() => BlendModeNames;

        public void Add(Texture2D source, string name)
        {
            Layer l = new Layer { id = "L" + (nextId++), name = string.IsNullOrEmpty(name) ? "Image" : name, source = source };
            layers.Add(l);
            Changed();
        }

        public Layer Find(string id) => layers.Find(l => l.id == id);

        public void SetVisible(string id, bool visible) { Layer l = Find(id); if (l != null) { l.visible = visible; Changed(); } }

        public void SetBlend(string id, TfBlendMode mode) { Layer l = Find(id); if (l != null) { l.blend = mode; Changed(); } }

        public void SetOpacity(string id, float opacity) { Layer l = Find(id); if (l != null) { l.opacity = Mathf.Clamp01(opacity); Changed(); } }

        /// <summary>Moves the layer up (+1, toward the top) or down (-1) one place.</summary>
        public void MoveLayer(string id, int delta)
        {
            int i = layers.FindIndex(l => l.id == id);
            int j = i + Math.Sign(delta);
            if (i < 0 || j < 0 || j >= layers.Count) return;
            Layer l = layers[i];
            layers[i] = layers[j];
            layers[j] = l;
            Changed();
        }

        /// <summary>Removes the layer and destroys its copied source image.</summary>
        public void RemoveLayer(string id)
        {
            Layer l = Find(id);
            if (l == null) return;
            layers.Remove(l);
            if (l.source != null) UnityEngine.Object.Destroy(l.source);
            Changed();
        }

        /// <summary>
        /// Blends every visible layer, stretched over the tile, onto the pixels (bottom-up rows,
        /// size x size). The layer's alpha times its opacity decides how much it changes.
        /// </summary>
        public void Composite(Color32[] px, int size)
        {
            foreach (Layer l in layers)
            {
                if (!l.visible || l.source == null || l.opacity <= 0f) continue;
                Color32[] src = l.source.GetPixels32();
                int w = l.source.width, h = l.source.height;
                if (src == null || src.Length != w * h) continue;
                for (int y = 0; y < size; y++)
                {
                    int sy = Mathf.Min(h - 1, (int)((y + 0.5f) / size * h));
                    for (int x = 0; x < size; x++)
                    {
                        Color t = src[sy * w + Mathf.Min(w - 1, (int)((x + 0.5f) / size * w))];
                        int i = y * size + x;
                        Color b = px[i];
                        float a = t.a * l.opacity;
                        Color m = new Color(Channel(b.r, t.r, l.blend), Channel(b.g, t.g, l.blend), Channel(b.b, t.b, l.blend), b.a);
                        px[i] = Color.Lerp(b, m, a);
                    }
                }
            }
        }

        static float Channel(float b, float t, TfBlendMode mode)
        {
            switch (mode)
            {
                case TfBlendMode.Multiply: return b * t;
                case TfBlendMode.Screen: return 1f - (1f - b) * (1f - t);
                case TfBlendMode.Overlay: return b < 0.5f ? 2f * b * t : 1f - 2f * (1f - b) * (1f - t);
                case TfBlendMode.Add: return Mathf.Min(1f, b + t);
                case TfBlendMode.Darken: return Mathf.Min(b, t);
                case TfBlendMode.Lighten: return Mathf.Max(b, t);
                default: return t;
            }
        }

        void Changed()
        {
            if (OnChanged != null) OnChanged();
        }
    }
}
