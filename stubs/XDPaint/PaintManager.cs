// Stand-in for the XDPaint package (XDPaint.PaintManager): layers of RenderTextures composited on the CPU; no GPU strokes.
using System;
using UnityEngine;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.Core.Materials;
using XDPaint.States;
using XDPaint.Tools;

namespace XDPaint
{
    /// <summary>
    /// Paints one sub-mesh of <see cref="ObjectForPainting"/>. Init makes the layer stack at the canvas
    /// size (the source texture's size, else the material's default size); Render composites the enabled
    /// layers bottom to top with their blend mode and opacity into the result texture.
    /// </summary>
    public class PaintManager : MonoBehaviour
    {
        private LayersController layers;
        private RenderTexture result;

        public GameObject ObjectForPainting { get; set; }
        public int SubMesh { get; set; }
        public int UVChannel { get; set; }
        /// <summary>When set, Init fills the first layer with the material's texture; otherwise it starts transparent.</summary>
        public bool CopySourceTextureToLayer { get; set; } = true;
        public PaintMaterial Material { get; } = new PaintMaterial();
        public Brush Brush { get; } = new Brush();
        public PaintTool Tool { get; set; } = PaintTool.Brush;
        public ToolsManager ToolsManager { get; } = new ToolsManager();
        public PaintObject PaintObject { get; private set; }
        public StatesController StatesController { get; private set; }
        public ILayersController LayersController { get { return layers; } }
        public bool Initialized { get; private set; }

        /// <summary>Raised after each Render, once the result texture holds the new composite.</summary>
        public event Action<PaintManager> OnRendered;

        /// <summary>Creates the layers, the result texture and the history, and renders once.</summary>
        public void Init()
        {
            if (Initialized) DoDispose();
            if (ObjectForPainting == null) ObjectForPainting = gameObject;
            Material.Init(ObjectForPainting.GetComponent<Renderer>(), SubMesh);
            Texture source = Material.SourceTexture;
            int width = source != null ? source.width : Material.DefaultTextureWidth;
            int height = source != null ? source.height : Material.DefaultTextureHeight;

            StatesController = new StatesController(Render);
            StatesController.Recording = false;
            layers = new LayersController(width, height, StatesController);
            layers.AddNewLayer("Layer 1", CopySourceTextureToLayer ? source : null);
            StatesController.Recording = true;

            result = Pixels.NewTarget(width, height, "ResultRT");
            PaintObject = new PaintObject();
            Material.Show(result);
            Initialized = true;
            Render();
        }

        /// <summary>Composites the layers into the result texture and raises OnRendered.</summary>
        public void Render()
        {
            if (!Initialized) return;
            Pixels.Write(result, Composite());
            OnRendered?.Invoke(this);
        }

        /// <summary>The texture holding the last rendered composite (owned by this manager).</summary>
        public RenderTexture GetResultRenderTexture()
        {
            return result;
        }

        /// <summary>
        /// A new texture (owned by the caller) with the composite of the enabled layers, or with the
        /// active layer alone when <paramref name="composite"/> is false.
        /// </summary>
        public Texture2D GetResultTexture(bool composite)
        {
            if (!Initialized) return null;
            Color[] px = composite || layers.ActiveLayer == null ? Composite() : Pixels.Read(layers.ActiveLayer.RenderTexture);
            Texture2D tex = new Texture2D(result.width, result.height, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            tex.Apply(false);
            return tex;
        }

        /// <summary>The view ray through a screen position (main camera).</summary>
        public Ray GetRay(Vector3 screenPosition)
        {
            Camera cam = Camera.main;
            return cam != null ? cam.ScreenPointToRay(screenPosition) : new Ray(screenPosition, Vector3.forward);
        }

        /// <summary>True when initialized and the component is enabled on an active object.</summary>
        public bool IsActive()
        {
            return Initialized && enabled && gameObject.activeInHierarchy;
        }

        /// <summary>Frees the layers, the result and brush textures, and restores the renderer's material.</summary>
        public void DoDispose()
        {
            if (!Initialized) return;
            Initialized = false;
            Material.Dispose();
            layers.Dispose();
            layers = null;
            Pixels.Free(result);
            result = null;
            Brush.Dispose();
            StatesController = null;
            PaintObject = null;
        }

        private Color[] Composite()
        {
            Color[] acc = new Color[result.width * result.height];
            foreach (ILayer layer in layers.Layers)
            {
                if (!layer.Enabled || layer.RenderTexture == null) continue;
                LayerBlender.CompositeOver(acc, Pixels.Read(layer.RenderTexture), layer.BlendingMode, layer.Opacity);
            }
            return acc;
        }

        private void OnDestroy()
        {
            DoDispose();
        }
    }
}
