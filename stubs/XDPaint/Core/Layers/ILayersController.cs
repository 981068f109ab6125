// Stand-in for the XDPaint package (XDPaint.Core.Layers.ILayersController): the layer stack of a PaintManager.
using System.Collections.ObjectModel;
using UnityEngine;

namespace XDPaint.Core.Layers
{
    /// <summary>The ordered layers of a PaintManager, bottom (index 0) to top.</summary>
    public interface ILayersController
    {
        ReadOnlyCollection<ILayer> Layers { get; }
        int ActiveLayerIndex { get; }
        /// <summary>False when hiding one more layer would leave none visible.</summary>
        bool CanDisableLayer { get; }
        /// <summary>False when only one layer is left.</summary>
        bool CanRemoveLayer { get; }

        /// <summary>Adds an empty layer above the active one and makes it active.</summary>
        ILayer AddNewLayer(string name);
        /// <summary>Adds a layer filled from <paramref name="source"/> above the active one and makes it active.</summary>
        ILayer AddNewLayer(string name, Texture source);
        void RemoveLayer(int index);
        void SetActiveLayer(int index);
        /// <summary>Moves <paramref name="layer"/> to <paramref name="index"/>.</summary>
        void SetLayerOrder(ILayer layer, int index);
        /// <summary>Replaces the pixels of the layer at <paramref name="index"/> with <paramref name="source"/>.</summary>
        void SetLayerTexture(int index, Texture source);
    }
}
