using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PatternMaker
{
    /// <summary>
    /// Joins the pattern maker window to the app: brings images into its stack (file dialog or an
    /// open reference window), feeds it the paint colour for the colour blend, and sends the
    /// finished tile to a PNG, the Textures library, a reference window or a new paint layer.
    /// </summary>
    public class PatternMakerController : MonoBehaviour
    {
        /// <summary>An open reference image offered as a layer source.</summary>
        public class RefChoice
        {
            public string name;
            public Texture2D texture;
        }

        [Tooltip("The pattern stack and generator.")]
        public PatternMakerManager manager;
        [Tooltip("Source of the current paint colour.")]
        public PaintEngine paintEngine;
        [Tooltip("Receives To Layer output.")]
        public LayerManager layerManager;
        [Tooltip("Source of reference images, and receiver of To Reference output.")]
        public ReferenceImageController referenceController;
        [Tooltip("Receives To Texture output.")]
        public TextureLibraryManager textureLibrary;
        [Tooltip("Selects the texture To Texture adds.")]
        public TexturesPanel texturesPanel;
        public StatusBarController statusBar;

        public void HideWindow(PatternMakerWindow window)
        {
            if (window != null) window.HideVisual();
        }

        public void AddLayerFromDialog(PatternMakerWindow window)
        {
            Texture2D tex = GeneratedTileOutput.LoadFromDialog("Add Image to Pattern", out string name);
            if (tex != null) AddLayer(tex, name, window);
        }

        /// <summary>Adds a copy of the texture, so closing its source leaves the layer intact.</summary>
        public void AddLayerFromTexture(Texture2D texture, string name, PatternMakerWindow window)
        {
            Texture2D copy = GeneratedTileOutput.ReadableCopy(texture, name);
            if (copy != null) AddLayer(copy, name, window);
        }

        void AddLayer(Texture2D tex, string name, PatternMakerWindow window)
        {
            if (manager == null) return;
            manager.AddLayer(tex, name);
            if (window == null) return;
            window.RebuildStack();
            window.RequestPreview();
        }

        public Color CurrentPaintColor()
        {
            return paintEngine != null ? paintEngine.brushColor : Color.white;
        }

        /// <summary>The colour blend always uses the paint colour of the moment.</summary>
        public void SyncBlendColor()
        {
            if (manager != null) manager.blendColor = CurrentPaintColor();
        }

        public List<RefChoice> GetReferenceChoices()
        {
            List<RefChoice> choices = new List<RefChoice>();
            foreach (ReferenceImageWindow w in GeneratedTileOutput.ReferenceWindows(referenceController))
                choices.Add(new RefChoice { name = GeneratedTileOutput.ReferenceName(w), texture = w.CurrentImageTexture() });
            return choices;
        }

        public void OutputToPng()
        {
            Texture2D tile = Tile();
            GeneratedTileOutput.SavePng(tile, "pattern", statusBar);
            if (tile != null) Destroy(tile);
        }

        public void OutputToTexture()
        {
            Texture2D tile = Tile();
            GeneratedTileOutput.ToTextureLibrary(tile, "Pattern", textureLibrary, texturesPanel);
            if (tile != null) Destroy(tile);
        }

        public void OutputToReference()
        {
            GeneratedTileOutput.ToReference(Tile(), "Pattern", referenceController);
        }

        public void OutputToLayer()
        {
            GeneratedTileOutput.ToLayer(Tile(), "Pattern", layerManager, statusBar);
        }

        // A fresh tile at the output size, owned by the caller; null when there is nothing to make.
        Texture2D Tile()
        {
            if (manager == null || !manager.CanGenerate())
            {
                if (statusBar != null) statusBar.SetStatus("Pattern Maker: add an image (or pick Pattern) first.");
                return null;
            }
            SyncBlendColor();
            Color32[] px = manager.GenerateBuffer(manager.outputSize);
            int size = Mathf.Clamp(manager.outputSize, 8, 4096);
            return px == null ? null : PatternPixels.ToTexture(px, size, size, "Pattern");
        }
    }
}
