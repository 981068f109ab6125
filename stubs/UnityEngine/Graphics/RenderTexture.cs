// Stand-in for the Unity engine (UnityEngine.RenderTexture and friends): render targets keep float RGBA pixels on the CPU; no GPU.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Render texture formats (Unity's values).</summary>
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24,
        RG16 = 25, R16 = 28
    }

    /// <summary>Colour space conversion of a render texture.</summary>
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    /// <summary>Handle to a colour or depth buffer (nothing behind it).</summary>
    public struct RenderBuffer
    {
        internal RenderTexture owner;
    }

    /// <summary>Everything needed to create a RenderTexture.</summary>
    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public int depthBufferBits { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public TextureDimension dimension { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }

        public RenderTextureFormat colorFormat
        {
            get => GraphicsFormatUtility.GetRenderTextureFormat(graphicsFormat);
            set => graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(value, sRGB);
        }

        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            volumeDepth = 1;
            mipCount = -1;
            dimension = TextureDimension.Tex2D;
            sRGB = GraphicsFormatUtility.IsSRGBFormat(colorFormat);
            useMipMap = false;
            autoGenerateMips = true;
            enableRandomWrite = false;
        }
    }

    /// <summary>A render target whose pixels are kept on the CPU, so Blit copies and ReadPixels reads them back.</summary>
    public class RenderTexture : Texture
    {
        private Color[] _px;
        private RenderTextureDescriptor _desc;
        private bool _created;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            _desc = desc;
            if (_desc.msaaSamples < 1) { _desc.msaaSamples = 1; }
            base.width = desc.width;
            base.height = desc.height;
            dimension = desc.dimension == TextureDimension.Unknown ? TextureDimension.Tex2D : desc.dimension;
        }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(MakeDesc(width, height, depth, format, readWrite))
        {
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth))
        {
        }

        private static RenderTextureDescriptor MakeDesc(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw)
        {
            bool srgb = rw == RenderTextureReadWrite.sRGB || (rw == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear && !PixelLayout.Of(f).IsFloat);
            return new RenderTextureDescriptor(w, h, GraphicsFormatUtility.GetGraphicsFormat(f, srgb), depth);
        }

        /// <summary>The target drawn into and read from; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        public override int width
        {
            get => base.width;
            set { base.width = value; _desc.width = value; }
        }

        public override int height
        {
            get => base.height;
            set { base.height = value; _desc.height = value; }
        }

        public RenderTextureDescriptor descriptor
        {
            get { RenderTextureDescriptor d = _desc; d.width = width; d.height = height; d.dimension = dimension; return d; }
            set { _desc = value; base.width = value.width; base.height = value.height; dimension = value.dimension; }
        }

        public RenderTextureFormat format { get => _desc.colorFormat; set => _desc.colorFormat = value; }
        public override GraphicsFormat graphicsFormat { get => _desc.graphicsFormat; set => _desc.graphicsFormat = value; }
        public int depth { get => _desc.depthBufferBits; set => _desc.depthBufferBits = value; }
        public bool sRGB => _desc.sRGB;
        public bool useMipMap { get => _desc.useMipMap; set => _desc.useMipMap = value; }
        public bool autoGenerateMips { get => _desc.autoGenerateMips; set => _desc.autoGenerateMips = value; }
        public bool enableRandomWrite { get => _desc.enableRandomWrite; set => _desc.enableRandomWrite = value; }
        public int antiAliasing { get => _desc.msaaSamples; set => _desc.msaaSamples = Math.Max(1, value); }
        public override int mipmapCount => useMipMap ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        public RenderBuffer colorBuffer => new RenderBuffer { owner = this };
        public RenderBuffer depthBuffer => new RenderBuffer { owner = this };

        /// <summary>Pixels (row 0 at the bottom), allocated cleared on first use or after a size change.</summary>
        internal override Color[] CpuPixels
        {
            get
            {
                int n = Math.Max(1, width) * Math.Max(1, height);
                if (_px == null || _px.Length != n)
                {
                    _px = new Color[n];
                    _created = true;
                }
                return _px;
            }
        }

        internal override PixelLayout Layout => PixelLayout.Of(format);

        public bool Create()
        {
            _ = CpuPixels;
            _created = true;
            return true;
        }

        public bool IsCreated() => _created;

        public void Release()
        {
            _px = null;
            _created = false;
        }

        /// <summary>
        /// Empty in this stub, so no mip levels are ever built, unlike Unity, which generates the
        /// lower mip levels from mip 0 when useMipMap is on.
        /// </summary>
        public void GenerateMips()
        {
        }

        /// <summary>
        /// Each call builds a new RenderTexture in this stub, unlike Unity, which hands out
        /// textures from a pool and may reuse one released earlier; ReleaseTemporary here only
        /// drops the pixels.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc) { name = "TempBuffer" };

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer", antiAliasing = antiAliasing };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is object)
            {
                temp.Release();
                if (active == temp)
                {
                    active = null;
                }
            }
        }
    }

    /// <summary>Drawing calls. Blits copy pixels on the CPU; a material's shader is not run (only a plain copy shader copies); mesh draws are no-ops.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Copy(source, dest, scale, offset);

        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, mat, -1);

        /// <summary>
        /// Through a material: a plain copy shader copies the source (or the material's main texture when source
        /// is null); any other shader is not run here, so the target stays as it was.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            if (source is null && mat != null)
            {
                source = mat.mainTexture;
            }
            else if (mat != null)
            {
                mat.SetTexture("_MainTex", source);
            }
            if (mat == null || (mat.shader != null && CopyShaders.Contains(mat.shader.name)))
            {
                Copy(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));
            }
        }

        /// <summary>Draws a texture into a pixel rectangle of the active render texture, bilinear-resampled (the GL matrix is not applied).</summary>
        public static void DrawTexture(Rect screenRect, Texture texture)
        {
            RenderTexture dest = RenderTexture.active;
            Color[] src = texture?.CpuPixels;
            if (dest is null || src == null || screenRect.width <= 0f || screenRect.height <= 0f)
            {
                return;
            }
            Color[] dst = dest.CpuPixels;
            PixelLayout layout = dest.Layout;
            int dw = dest.width, dh = dest.height;
            for (int y = Math.Max(0, (int)screenRect.yMin); y < Math.Min(dh, (int)Math.Ceiling(screenRect.yMax)); y++)
            {
                for (int x = Math.Max(0, (int)screenRect.xMin); x < Math.Min(dw, (int)Math.Ceiling(screenRect.xMax)); x++)
                {
                    dst[y * dw + x] = layout.Store(texture.SampleBilinear((x + 0.5f - screenRect.x) / screenRect.width, (y + 0.5f - screenRect.y) / screenRect.height));
                }
            }
            dest.IncrementUpdate();
        }

        /// <summary>Shaders that only draw their main texture, so a blit through them is a copy.</summary>
        private static readonly HashSet<string> CopyShaders = new HashSet<string> { "Hidden/BlitCopy", "Unlit/Texture", "Unlit/Transparent" };

        /// <summary>Copies source into dest (null dest is the screen: nothing kept), bilinear-resampled when sizes differ.</summary>
        private static void Copy(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest is null || source is null || ReferenceEquals(source, dest))
            {
                return;
            }
            Color[] src = source.CpuPixels;
            if (src == null)
            {
                return;
            }
            Color[] dst = dest.CpuPixels;
            PixelLayout layout = dest.Layout;
            int dw = dest.width, dh = dest.height;
            bool direct = source.width == dw && source.height == dh && scale.x == 1f && scale.y == 1f && offset.x == 0f && offset.y == 0f
                && src.Length == dst.Length;
            for (int y = 0; y < dh; y++)
            {
                float v = (y + 0.5f) / dh * scale.y + offset.y;
                for (int x = 0; x < dw; x++)
                {
                    int i = y * dw + x;
                    Color c = direct ? src[i] : source.SampleBilinear((x + 0.5f) / dw * scale.x + offset.x, v);
                    dst[i] = layout.Store(c);
                }
            }
            dest.IncrementUpdate();
        }

        /// <summary>Copies a whole texture into another of the same size, stored in the destination's format.</summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is null || dst is null)
            {
                return;
            }
            if (src.width != dst.width || src.height != dst.height)
            {
                Debug.LogError("Graphics.CopyTexture called with mismatching texture sizes (src " + src.width + "x" + src.height + " dst " + dst.width + "x" + dst.height + ")");
                return;
            }
            Color[] s = src.CpuPixels, d = dst.CpuPixels;
            if (s == null || d == null)
            {
                return;
            }
            PixelLayout layout = dst.Layout;
            for (int i = 0; i < Math.Min(s.Length, d.Length); i++)
            {
                d[i] = layout.Store(s[i]);
            }
            dst.IncrementUpdate();
        }

        /// <summary>
        /// mipLevel and face are ignored in this stub: the whole texture becomes active, unlike
        /// Unity, which binds only the chosen mip level and cubemap face.
        /// </summary>
        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face) => RenderTexture.active = rt;

        /// <summary>Multiple render targets: the first colour buffer becomes RenderTexture.active.</summary>
        public static void SetRenderTarget(RenderBuffer[] colorBuffers, RenderBuffer depthBuffer)
        {
            RenderTexture.active = colorBuffers != null && colorBuffers.Length > 0 ? colorBuffers[0].owner : depthBuffer.owner;
        }

        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix)
        {
        }

        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex)
        {
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true)
        {
        }
    }

    /// <summary>Immediate-mode drawing: calls are accepted and draw nothing, except Clear which clears the active target.</summary>
    public static class GL
    {
        public const int QUADS = 7;

        public static bool sRGBWrite { get; set; }

        /// <summary>Clears the colour of RenderTexture.active when asked (depth is not kept).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            RenderTexture rt = RenderTexture.active;
            if (clearColor && rt is object)
            {
                Array.Fill(rt.CpuPixels, rt.Layout.Store(backgroundColor));
            }
        }

        public static void Begin(int mode)
        {
        }

        public static void End()
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }

        public static void TexCoord2(float x, float y)
        {
        }

        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void LoadOrtho()
        {
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
        }

        /// <summary>The projection as the GPU would take it (OpenGL-like: unchanged).</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    /// <summary>Screen capture: no frame is drawn, so captures are blank.</summary>
    public static class ScreenCapture
    {
        /// <summary>A blank Screen-sized RGBA32 texture (no renderer draws the frame).</summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height), TextureFormat.RGBA32, false);

        /// <summary>
        /// superSize is ignored in this stub, so the result stays Screen-sized, unlike Unity, which
        /// multiplies the capture resolution by superSize.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize) => CaptureScreenshotAsTexture();
    }
}
