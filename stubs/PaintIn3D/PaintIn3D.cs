// Stand-in for the Paint in 3D asset's components (CwPaintDecal, CwPaintableMesh, CwPaintableTexture,
// CwPaintableMeshTexture): values are kept and textures are real RenderTextures; a decal hit is painted on the
// CPU into the texels whose surface point lies in the decal's volume.
using System;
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

        /// <summary>Runs the queued paint commands; decal hits are painted at once here, so none are queued.</summary>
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

    /// <summary>Paints a decal where a hit lands, into its target texture (or every texture of its target model).</summary>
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

        /// <summary>
        /// Paints one decal: a box at <paramref name="position"/> turned by <paramref name="rotation"/> and
        /// <see cref="Angle"/>, Radius x Scale in size (x stretched by the texture's aspect), projected along its
        /// forward axis. Every texel of the target whose surface point lies in the box takes Color x Texture,
        /// its alpha times Opacity, the Shape channel, the depth falloff (Hardness) and the normal cut-off,
        /// blended by BlendMode.
        /// </summary>
        public void HandleHitPoint(bool preview, int priority, float pressure, int seed, Vector3 position, Quaternion rotation)
        {
            List<CwPaintableTexture> targets = new List<CwPaintableTexture>();
            if (TargetTexture != null)
            {
                targets.Add(TargetTexture);
            }
            else if (TargetModel != null)
            {
                targets.AddRange(TargetModel.GetComponents<CwPaintableMeshTexture>());
            }
            Texture look = Shape != null ? Shape : Texture;
            float aspect = look != null && look.height > 0 ? (float)look.width / look.height : 1f;
            Vector3 size = new Vector3(Scale.x * Radius * aspect, Scale.y * Radius, Scale.z * Radius);
            Matrix4x4 toDecal = Matrix4x4.TRS(position, rotation * Quaternion.AngleAxis(Angle, Vector3.forward), size).inverse;
            Vector3 towards = -(rotation * Vector3.forward);
            Texture2D texture = Readable(Texture), shape = Readable(Shape);
            foreach (CwPaintableTexture target in targets)
            {
                if (target != null && target.Activated)
                {
                    Paint(target, toDecal, towards, texture, shape, Mathf.Clamp01(pressure));
                }
            }
            if (texture != null && texture != Texture)
            {
                UnityEngine.Object.DestroyImmediate(texture);
            }
            if (shape != null && shape != Shape)
            {
                UnityEngine.Object.DestroyImmediate(shape);
            }
        }

        private void Paint(CwPaintableTexture target, Matrix4x4 toDecal, Vector3 towards, Texture2D texture, Texture2D shape, float pressure)
        {
            Mesh mesh = PaintedMesh(target.gameObject);
            int submesh = target.Slot != null ? target.Slot.Index : 0;
            if (mesh == null || submesh < 0 || submesh >= mesh.subMeshCount || mesh.uv == null || mesh.uv.Length != mesh.vertexCount)
            {
                return;
            }
            RenderTexture rt = target.Current;
            int w = rt.width, h = rt.height;
            Texture2D buffer = Readable(rt);
            Color[] px = buffer.GetPixels();

            Matrix4x4 toWorld = target.transform.localToWorldMatrix;
            Vector3[] pos = mesh.vertices;
            Vector2[] uv = mesh.uv;
            int[] tris = mesh.GetTriangles(submesh);
            bool changed = false;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector3 wa = toWorld.MultiplyPoint3x4(pos[tris[t]]), wb = toWorld.MultiplyPoint3x4(pos[tris[t + 1]]), wc = toWorld.MultiplyPoint3x4(pos[tris[t + 2]]);
                if (!Touches(toDecal, wa, wb, wc))
                {
                    continue;
                }
                Vector3 normal = Vector3.Cross(wb - wa, wc - wa).normalized;
                float cut = NormalCut(Vector3.Dot(normal, towards));
                if (cut <= 0f)
                {
                    continue;
                }
                CwDilate.RasterizeUV(uv[tris[t]], uv[tris[t + 1]], uv[tris[t + 2]], w, h, (i, u, v, k) =>
                {
                    Vector3 local = toDecal.MultiplyPoint3x4(wa * u + wb * v + wc * k);
                    if (Mathf.Abs(local.x) > 1f || Mathf.Abs(local.y) > 1f || Mathf.Abs(local.z) > 1f)
                    {
                        return;
                    }
                    Vector2 d = new Vector2(local.x * 0.5f + 0.5f, local.y * 0.5f + 0.5f);
                    Color paint = Color * (texture != null ? texture.GetPixelBilinear(d.x, d.y) : Color.white);
                    paint.a *= Opacity * pressure * cut * Mathf.Clamp01((1f - Mathf.Abs(local.z)) / Mathf.Max(0.1f, 1f - Hardness));
                    if (shape != null)
                    {
                        paint.a *= shape.GetPixelBilinear(d.x, d.y)[(int)ShapeChannel];
                    }
                    if (paint.a > 0f)
                    {
                        px[i] = Blend(px[i], paint);
                        changed = true;
                    }
                });
            }
            if (changed)
            {
                buffer.SetPixels(px);
                buffer.Apply(false);
                Graphics.Blit(buffer, rt);
            }
            UnityEngine.Object.DestroyImmediate(buffer);
        }

        /// <summary>Weight of a surface facing the decal by <paramref name="facing"/> (1 head-on, -1 away) under NormalFront/Back/Fade.</summary>
        private float NormalCut(float facing)
        {
            float inside = facing >= 0f ? facing - (1f - NormalFront) : NormalBack + facing;
            return NormalFade > 0f ? Mathf.Clamp01(inside / NormalFade + 1f) : (inside >= 0f ? 1f : 0f);
        }

        /// <summary>The paint over one texel: alpha-blended, or the larger value per channel; only the channels BlendMode writes.</summary>
        private Color Blend(Color dst, Color src)
        {
            Color result;
            if (BlendMode.Index == CwBlendMode.MAXIMUM)
            {
                result = new Color(Mathf.Max(dst.r, src.r), Mathf.Max(dst.g, src.g), Mathf.Max(dst.b, src.b), Mathf.Max(dst.a, src.a));
            }
            else
            {
                float a = src.a + dst.a * (1f - src.a);
                result = a > 0f ? (src * src.a + dst * (dst.a * (1f - src.a))) / a : dst;
                result.a = a;
            }
            Vector4 ch = BlendMode.Channels;
            return new Color(Mathf.Lerp(dst.r, result.r, ch.x), Mathf.Lerp(dst.g, result.g, ch.y), Mathf.Lerp(dst.b, result.b, ch.z), Mathf.Lerp(dst.a, result.a, ch.w));
        }

        /// <summary>False when the triangle lies wholly on one outer side of the decal box.</summary>
        private static bool Touches(Matrix4x4 toDecal, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 la = toDecal.MultiplyPoint3x4(a), lb = toDecal.MultiplyPoint3x4(b), lc = toDecal.MultiplyPoint3x4(c);
            for (int i = 0; i < 3; i++)
            {
                if ((la[i] > 1f && lb[i] > 1f && lc[i] > 1f) || (la[i] < -1f && lb[i] < -1f && lc[i] < -1f))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The mesh the object shows: a skinned mesh in its current pose, else the filter's mesh.</summary>
        private static Mesh PaintedMesh(GameObject go)
        {
            SkinnedMeshRenderer skinned = go.GetComponent<SkinnedMeshRenderer>();
            if (skinned != null && skinned.sharedMesh != null)
            {
                Mesh posed = new Mesh();
                skinned.BakeMesh(posed);
                return posed;
            }
            MeshFilter filter = go.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>The texture itself when it is a Texture2D, else a readable copy of its pixels (null for none).</summary>
        private static Texture2D Readable(Texture source)
        {
            if (source == null || source is Texture2D)
            {
                return source as Texture2D;
            }
            Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBAFloat, false, true);
            Graphics.CopyTexture(source, copy);
            return copy;
        }
    }
}
