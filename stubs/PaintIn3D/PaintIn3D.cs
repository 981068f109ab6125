// Stand-in for the Paint in 3D asset's components (CwPaintDecal, CwPaintableMesh, CwPaintableTexture,
// CwPaintableMeshTexture): values are kept and textures are real RenderTextures; decal hits draw nothing
// (Paint in 3D draws them on the GPU).
using System.Collections.Generic;
using PaintCore;
using UnityEngine;

namespace PaintIn3D
{
    /// <summary>A paint target texture: a RenderTexture made on activation, sized and filled from its settings.</summary>
    public class CwPaintableTexture : MonoBehaviour
    {
        public enum UndoRedoType
        {
            None,
            FullTextureCopy,
            LocalCommandCopy
        }

        public enum ExistingType
        {
            Ignore,
            Use,
            UseOrCreateLocal
        }

        public enum MipType
        {
            Auto,
            ForceOn,
            ForceOff
        }

        public enum FilterType
        {
            Auto,
            Point,
            Bilinear,
            Trilinear
        }

        public CwSlot Slot { get; set; } = new CwSlot(0, "_MainTex");
        public bool IsDummy { get; set; }
        public UndoRedoType UndoRedo { get; set; }
        public ExistingType Existing { get; set; } = ExistingType.Use;

        /// <summary>The starting texture (used when Existing is not Ignore), also the size when Width/Height are 0.</summary>
        public Texture Texture { get; set; }

        /// <summary>The fill colour when no starting texture is used.</summary>
        public Color Color { get; set; } = Color.white;

        public int Width { get; set; }
        public int Height { get; set; }
        public RenderTextureFormat Format { get; set; } = RenderTextureFormat.ARGB32;
        public MipType MipMaps { get; set; }
        public FilterType Filter { get; set; }

        /// <summary>The painted texture while activated.</summary>
        public RenderTexture Current { get; private set; }

        public bool Activated { get; private set; }

        /// <summary>Creates Current; stays deactivated when no size is known.</summary>
        public void Activate()
        {
            if (Activated)
            {
                return;
            }
            bool useTexture = Texture != null && Existing != ExistingType.Ignore;
            int w = Width > 0 ? Width : Texture != null ? Texture.width : 0;
            int h = Height > 0 ? Height : Texture != null ? Texture.height : 0;
            if (w <= 0 || h <= 0)
            {
                return;
            }
            Current = new RenderTexture(w, h, 0, Format) { name = name + " (Paintable)", useMipMap = MipMaps == MipType.ForceOn };
            Current.filterMode = Filter == FilterType.Point ? FilterMode.Point : Filter == FilterType.Trilinear ? FilterMode.Trilinear : FilterMode.Bilinear;
            Current.Create();
            if (useTexture)
            {
                Graphics.Blit(Texture, Current);
            }
            else
            {
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = Current;
                GL.Clear(false, true, Color);
                RenderTexture.active = prev;
            }
            Activated = true;
        }

        /// <summary>Releases Current.</summary>
        public void Deactivate()
        {
            if (!Activated)
            {
                return;
            }
            Activated = false;
            Current.Release();
            Current = null;
        }

        /// <summary>Runs the queued paint commands; decal hits queue none here.</summary>
        public void ExecuteCommands(bool sendNotifications, bool doSelected)
        {
        }

        protected virtual void OnDestroy()
        {
            Deactivate();
        }
    }

    /// <summary>A paintable texture on a mesh's material slot.</summary>
    public class CwPaintableMeshTexture : CwPaintableTexture
    {
    }

    /// <summary>Marks a renderer's mesh as paintable and holds its paintable textures.</summary>
    public class CwPaintableMesh : MonoBehaviour
    {
        public enum ActivationType
        {
            Awake,
            OnEnable,
            Start,
            OnFirstUse
        }

        public enum MaterialApplicationType
        {
            ClonerAndTextures,
            PropertyBlockAndTextures
        }

        private readonly List<CwPaintableMeshTexture> textures = new List<CwPaintableMeshTexture>();

        public ActivationType Activation { get; set; } = ActivationType.Start;
        public MaterialApplicationType MaterialApplication { get; set; }
        public bool IsActivated { get; private set; }

        public void Activate()
        {
            IsActivated = true;
        }

        /// <summary>Deactivates the registered textures too.</summary>
        public void Deactivate()
        {
            IsActivated = false;
            foreach (CwPaintableMeshTexture texture in textures)
            {
                if (texture != null)
                {
                    texture.Deactivate();
                }
            }
        }

        public void Register(CwPaintableMeshTexture paintableTexture)
        {
            if (paintableTexture != null && !textures.Contains(paintableTexture))
            {
                textures.Add(paintableTexture);
            }
        }
    }

    /// <summary>Paints a decal where a hit lands; the settings are kept, the GPU drawing is not done here.</summary>
    public class CwPaintDecal : MonoBehaviour
    {
        public Color Color { get; set; } = Color.white;
        public float Opacity { get; set; } = 1f;
        public float Radius { get; set; } = 0.1f;
        public float Hardness { get; set; } = 1f;
        public float Angle { get; set; }
        public Vector3 Scale { get; set; } = Vector3.one;
        public float Wrapping { get; set; } = 1f;
        public float NormalFront { get; set; } = 1f;
        public float NormalBack { get; set; }
        public float NormalFade { get; set; } = 0.01f;
        public Texture Texture { get; set; }
        public Texture Shape { get; set; }
        public CwChannel ShapeChannel { get; set; } = CwChannel.Alpha;
        public Texture TileTexture { get; set; }
        public CwBlendMode BlendMode { get; set; } = CwBlendMode.AlphaBlend(Vector4.one);
        public int Layers { get; set; } = -1;
        public CwPaintableMesh TargetModel { get; set; }
        public CwPaintableTexture TargetTexture { get; set; }
        public bool FindMask { get; set; }
        public bool FindDepthMask { get; set; }

        /// <summary>Would paint one decal at the hit on the GPU; draws nothing here.</summary>
        public void HandleHitPoint(bool preview, int priority, float pressure, int seed, Vector3 position, Quaternion rotation)
        {
        }
    }
}
