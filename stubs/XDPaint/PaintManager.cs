// Stand-in for the XDPaint package (XDPaint.PaintManager): layers of RenderTextures composited on the CPU; brush
// strokes from the scene's InputController stamped on the CPU.
using System;
using UnityEngine;
using XDPaint.Controllers;
using XDPaint.Controllers.InputData;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.Core.Materials;
using XDPaint.States;
using XDPaint.Tools;
using XDPaint.Tools.Raycast.Data;

namespace XDPaint
{
    /// <summary>
    /// Paints one sub-mesh of <see cref="ObjectForPainting"/>. Init makes the layer stack at the canvas
    /// size (the source texture's size, else the material's default size); Render composites the enabled
    /// layers bottom to top with their blend mode and opacity into the result texture. While the manager shows
    /// its result on a renderer, a press and drag of the InputController over its sub-mesh paints a stroke with
    /// the brush into the active layer (one undo state on release).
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
            PaintObject = new PaintObject(this);
            Material.Show(result);
            InputController input = InputController.Ensure();
            input.OnMouseDown += OnPointer;
            input.OnMouseButton += OnPointer;
            input.OnMouseUp += OnPointerUp;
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
            if (InputController.Instance != null)
            {
                InputController.Instance.OnMouseDown -= OnPointer;
                InputController.Instance.OnMouseButton -= OnPointer;
                InputController.Instance.OnMouseUp -= OnPointerUp;
            }
            Material.Dispose();
            layers.Dispose();
            layers = null;
            Pixels.Free(result);
            result = null;
            Brush.Dispose();
            StatesController = null;
            PaintObject = null;
        }

        /// <summary>A pointer press or hold: stamps the brush where the pointer's ray meets the painted sub-mesh.</summary>
        private void OnPointer(int fingerId, Vector3 screenPosition, float pressure)
        {
            if (!IsActive() || !Material.Shown) return;
            Ray ray = GetRay(screenPosition);
            if (!HitOwnSurface(ray, out RaycastHit hit)) return;
            RaycastData data = new RaycastData(new Tools.Raycast.Triangle { Id = hit.triangleIndex }) { UVHit = hit.textureCoord };
            PaintObject.DrawPoint(new InputData(ray, screenPosition, pressure, InputSource.Mouse, fingerId), data);
            PaintObject.Flush();
            Render();
        }

        /// <summary>The pointer's release: ends the stroke and saves the active layer as one undo state.</summary>
        private void OnPointerUp(int fingerId, Vector3 screenPosition)
        {
            if (!Initialized || !PaintObject.IsPainting) return;
            PaintObject.FinishPainting(fingerId);
            layers.ActiveLayer?.SaveState();
            Render();
        }

        /// <summary>True when the ray's first hit is this manager's sub-mesh of the painted object.</summary>
        internal bool HitOwnSurface(Ray ray, out RaycastHit hit)
        {
            if (!Physics.Raycast(ray, out hit) || hit.collider == null || hit.collider.gameObject != ObjectForPainting) return false;
            Mesh mesh = hit.collider is MeshCollider mc && mc.sharedMesh != null ? mc.sharedMesh : PaintedMesh();
            if (mesh == null || mesh.subMeshCount <= 1) return SubMesh == 0;
            int index = hit.triangleIndex * 3;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                UnityEngine.Rendering.SubMeshDescriptor d = mesh.GetSubMesh(s);
                if (index >= d.indexStart && index < d.indexStart + d.indexCount) return s == SubMesh;
            }
            return false;
        }

        /// <summary>The mesh of the painted object (a skinned mesh's shared mesh).</summary>
        internal Mesh PaintedMesh()
        {
            if (ObjectForPainting == null) return null;
            SkinnedMeshRenderer skinned = ObjectForPainting.GetComponent<SkinnedMeshRenderer>();
            if (skinned != null) return skinned.sharedMesh;
            MeshFilter filter = ObjectForPainting.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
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
