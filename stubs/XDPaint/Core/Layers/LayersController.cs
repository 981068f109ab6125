// Stand-in for the XDPaint package: the layer stack of a PaintManager, with undoable add/remove/reorder.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using XDPaint.States;

namespace XDPaint.Core.Layers
{
    /// <summary>Layers of one canvas size; every layer ever made is freed by <see cref="Dispose"/>.</summary>
    internal sealed class LayersController : ILayersController
    {
        private readonly List<ILayer> layers = new List<ILayer>();
        private readonly List<Layer> created = new List<Layer>();
        private readonly StatesController states;
        private readonly int width;
        private readonly int height;

        public LayersController(int width, int height, StatesController states)
        {
            this.width = width;
            this.height = height;
            this.states = states;
            Layers = layers.AsReadOnly();
        }

        public ReadOnlyCollection<ILayer> Layers { get; }
        public int ActiveLayerIndex { get; private set; } = -1;

        /// <summary>The layer painting goes to.</summary>
        public ILayer ActiveLayer
        {
            get { return ActiveLayerIndex >= 0 && ActiveLayerIndex < layers.Count ? layers[ActiveLayerIndex] : null; }
        }

        public bool CanDisableLayer
        {
            get
            {
                int visible = 0;
                foreach (ILayer l in layers) if (l.Enabled) visible++;
                return visible > 1;
            }
        }

        public bool CanRemoveLayer
        {
            get { return layers.Count > 1; }
        }

        public ILayer AddNewLayer(string name)
        {
            return AddNewLayer(name, null);
        }

        public ILayer AddNewLayer(string name, Texture source)
        {
            RenderTexture rt = Pixels.NewTarget(width, height, name);
            if (source != null) Graphics.Blit(source, rt);
            Layer layer = new Layer(name, rt, states);
            layer.TakeBaseline();
            created.Add(layer);
            int index = ActiveLayerIndex + 1;
            int prevActive = ActiveLayerIndex;
            Insert(layer, index);
            states.Record(() => Remove(layer, prevActive), () => Insert(layer, index));
            return layer;
        }

        public void RemoveLayer(int index)
        {
            if (index < 0 || index >= layers.Count || !CanRemoveLayer) return;
            ILayer layer = layers[index];
            int prevActive = ActiveLayerIndex;
            int newActive = prevActive > index ? prevActive - 1 : prevActive == index ? Mathf.Max(0, index - 1) : prevActive;
            Remove(layer, newActive);
            states.Record(() => { layers.Insert(index, layer); ActiveLayerIndex = prevActive; }, () => Remove(layer, newActive));
        }

        public void SetActiveLayer(int index)
        {
            if (index >= 0 && index < layers.Count) ActiveLayerIndex = index;
        }

        public void SetLayerOrder(ILayer layer, int index)
        {
            int from = layers.IndexOf(layer);
            if (from < 0 || index < 0 || index >= layers.Count || from == index) return;
            ILayer active = ActiveLayer;
            Move(from, index, active);
            states.Record(() => Move(index, from, active), () => Move(from, index, active));
        }

        public void SetLayerTexture(int index, Texture source)
        {
            if (index < 0 || index >= layers.Count || source == null) return;
            Graphics.Blit(source, layers[index].RenderTexture);
            layers[index].SaveState();
        }

        /// <summary>Frees the textures of every layer made here.</summary>
        public void Dispose()
        {
            foreach (Layer l in created) Pixels.Free(l.RenderTexture);
            created.Clear();
            layers.Clear();
            ActiveLayerIndex = -1;
        }

        private void Insert(ILayer layer, int index)
        {
            layers.Insert(Mathf.Clamp(index, 0, layers.Count), layer);
            ActiveLayerIndex = layers.IndexOf(layer);
        }

        private void Remove(ILayer layer, int active)
        {
            layers.Remove(layer);
            ActiveLayerIndex = Mathf.Clamp(active, layers.Count > 0 ? 0 : -1, layers.Count - 1);
        }

        private void Move(int from, int to, ILayer active)
        {
            ILayer layer = layers[from];
            layers.RemoveAt(from);
            layers.Insert(to, layer);
            ActiveLayerIndex = layers.IndexOf(active);
        }
    }
}
