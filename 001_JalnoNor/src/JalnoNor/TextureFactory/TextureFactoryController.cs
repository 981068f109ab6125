using System.Collections.Generic;
using JalnoNor.PatternMaker;
using UnityEngine;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Joins the texture factory window to the app: image layers from a file or an open reference
    /// window, and the finished tile to a PNG, the Textures library, a reference window or a new
    /// paint layer.
    /// </summary>
    public class TextureFactoryController : MonoBehaviour
    {
        [Tooltip("The factory's styles, settings and layer stack.")]
        public TextureFactoryManager manager;
        [Tooltip("Receives To Layer output.")]
        public LayerManager layerManager;
        [Tooltip("Source of reference images, and receiver of To Reference output.")]
        public ReferenceImageController referenceController;
        [Tooltip("Receives To Texture output.")]
        public TextureLibraryManager textureLibrary;
        [Tooltip("Selects the texture To Texture adds.")]
        public TexturesPanel texturesPanel;
        public StatusBarController statusBar;

        public void HideWindow(TextureFactoryWindow window)
        {
            if (window != null) window.HideVisual();
        }

        public void AddLayerFromDialog(TextureFactoryWindow window)
        {
            Texture2D tex = GeneratedTileOutput.LoadFromDialog("Add Image to Texture Factory", out string name);
            if (tex != null) AddLayer(tex, name, window);
        }

        /// <summary>Adds a copy of the texture, so closing its source leaves the layer intact.</summary>
        public void AddLayerFromTexture(Texture2D texture, string name, TextureFactoryWindow window)
        {
            Texture2D copy = GeneratedTileOutput.ReadableCopy(texture, name);
            if (copy != null) AddLayer(copy, name, window);
        }

        void AddLayer(Texture2D tex, string name, TextureFactoryWindow window)
        {
            if (manager == null) return;
            manager.layers.Add(tex, name);
            if (window != null) window.RebuildStack();
        }

        public List<PatternMakerController.RefChoice> GetReferenceChoices()
        {
            List<PatternMakerController.RefChoice> choices = new List<PatternMakerController.RefChoice>();
            foreach (ReferenceImageWindow w in GeneratedTileOutput.ReferenceWindows(referenceController))
                choices.Add(new PatternMakerController.RefChoice { name = GeneratedTileOutput.ReferenceName(w), texture = w.CurrentImageTexture() });
            return choices;
        }

        public void OutputToPng()
        {
            Texture2D tile = Tile();
            GeneratedTileOutput.SavePng(tile, TileName().ToLowerInvariant(), statusBar);
            if (tile != null) Destroy(tile);
        }

        public void OutputToTexture()
        {
            Texture2D tile = Tile();
            GeneratedTileOutput.ToTextureLibrary(tile, TileName(), textureLibrary, texturesPanel);
            if (tile != null) Destroy(tile);
        }

        public void OutputToReference()
        {
            GeneratedTileOutput.ToReference(Tile(), TileName(), referenceController);
        }

        public void OutputToLayer()
        {
            GeneratedTileOutput.ToLayer(Tile(), TileName(), layerManager, statusBar);
        }

        Texture2D Tile()
        {
            return manager != null && manager.CanGenerate() ? manager.Generate(manager.outputSize) : null;
        }

        string TileName()
        {
            TfGenerator g = manager != null ? manager.Active() : null;
            return g != null ? g.label : "Texture";
        }
    }
}
