// Stand-in for the Unity engine (UnityEngine.Texture and the texture enums): pixels kept on the CPU; no GPU.
using System;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Texture pixel formats (Unity's values).</summary>
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, RG16 = 62, R8 = 63, RG32 = 72, RGB48 = 73, RGBA64 = 74
    }

    /// <summary>How a texture is sampled outside 0..1.</summary>
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    /// <summary>Texture filtering.</summary>
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    /// <summary>Faces of a cubemap.</summary>
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    /// <summary>How a texture is drawn into a rect.</summary>
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    /// <summary>Base of every texture: size, sampling settings and access to the CPU-side pixels.</summary>
    public class Texture : Object
    {
        private int _width;
        private int _height;

        /// <summary>Pixel width.</summary>
        public virtual int width { get => _width; set => _width = value; }

        /// <summary>Pixel height.</summary>
        public virtual int height { get => _height; set => _height = value; }

        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }

        /// <summary>Wrap mode of all axes (reads U).</summary>
        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        /// <summary>
        /// Always reports one mip level and readable pixels. Unity reports the real mip count and
        /// whether the pixels are readable on the CPU.
        /// </summary>
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        /// <summary>
        /// Always reports R8G8B8A8_UNorm and ignores assignment. Unity reports the texture's real
        /// format and has no setter.
        /// </summary>
        public virtual GraphicsFormat graphicsFormat { get => GraphicsFormat.R8G8B8A8_UNorm; set { } }
        public Vector2 texelSize => new Vector2(1f / Math.Max(1, width), 1f / Math.Max(1, height));
        internal uint updateCount { get; set; }

        internal void IncrementUpdate() => updateCount++;

        /// <summary>Level-0 pixels, row 0 at the bottom, or null when the texture has none on the CPU.</summary>
        internal virtual Color[] CpuPixels => null;

        /// <summary>How this texture stores a colour.</summary>
        internal virtual PixelLayout Layout => PixelLayout.Of(TextureFormat.RGBA32);

        /// <summary>Bilinear sample at normalized uv honouring the wrap modes (clear when no pixels).</summary>
        internal Color SampleBilinear(float u, float v)
        {
            Color[] px = CpuPixels;
            int w = width, h = height;
            if (px == null || w <= 0 || h <= 0 || px.Length < w * h)
            {
                return new Color(0f, 0f, 0f, 0f);
            }
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            int xa = Wrap(x0, w, wrapModeU), xb = Wrap(x0 + 1, w, wrapModeU);
            int ya = Wrap(y0, h, wrapModeV), yb = Wrap(y0 + 1, h, wrapModeV);
            Color a = Lerp(px[ya * w + xa], px[ya * w + xb], fx);
            Color b = Lerp(px[yb * w + xa], px[yb * w + xb], fx);
            return Lerp(a, b, fy);
        }

        internal static Color Lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        internal static int Wrap(int i, int n, TextureWrapMode mode)
        {
            // MirrorOnce is treated as Clamp here. Unity mirrors once around zero and then clamps,
            // so negative coordinates sample differently.
            if (mode == TextureWrapMode.Clamp || mode == TextureWrapMode.MirrorOnce)
            {
                return i < 0 ? 0 : (i >= n ? n - 1 : i);
            }
            if (mode == TextureWrapMode.Mirror)
            {
                int p = ((i % (2 * n)) + 2 * n) % (2 * n);
                return p < n ? p : 2 * n - 1 - p;
            }
            return ((i % n) + n) % n;
        }
    }

    /// <summary>Channel layout and precision of a pixel format, used to store colours as the GPU would.</summary>
    internal struct PixelLayout
    {
        /// <summary>1 = R, 2 = RG, 3 = RGB, 4 = RGBA, 0 = alpha only.</summary>
        public int Channels;

        /// <summary>Bytes per channel: 1 (unorm8), 2 (unorm16 or half), 4 (float).</summary>
        public int Bytes;

        /// <summary>True for half/float channels (not clamped to 0..1).</summary>
        public bool IsFloat;

        public PixelLayout(int channels, int bytes, bool isFloat)
        {
            Channels = channels;
            Bytes = bytes;
            IsFloat = isFloat;
        }

        public int PixelBytes => Math.Max(1, Channels) * Bytes;

        public static PixelLayout Of(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return new PixelLayout(0, 1, false);
                // DXT1, BC4, BC5 and BC6H map to plain channel layouts, and DXT5, BC7 and the 4444
                // formats fall to the default RGBA8. RGB565 keeps 8 bits per channel. So neither
                // block-compression loss nor 4-, 5- or 6-bit precision is imitated, unlike Unity.
                case TextureFormat.RGB24: case TextureFormat.RGB565: case TextureFormat.DXT1: return new PixelLayout(3, 1, false);
                case TextureFormat.R8: case TextureFormat.BC4: return new PixelLayout(1, 1, false);
                case TextureFormat.RG16: case TextureFormat.BC5: return new PixelLayout(2, 1, false);
                case TextureFormat.R16: return new PixelLayout(1, 2, false);
                case TextureFormat.RG32: return new PixelLayout(2, 2, false);
                case TextureFormat.RGB48: return new PixelLayout(3, 2, false);
                case TextureFormat.RGBA64: return new PixelLayout(4, 2, false);
                case TextureFormat.RHalf: return new PixelLayout(1, 2, true);
                case TextureFormat.RGHalf: return new PixelLayout(2, 2, true);
                case TextureFormat.RGBAHalf: case TextureFormat.BC6H: return new PixelLayout(4, 2, true);
                case TextureFormat.RFloat: return new PixelLayout(1, 4, true);
                case TextureFormat.RGFloat: return new PixelLayout(2, 4, true);
                case TextureFormat.RGBAFloat: return new PixelLayout(4, 4, true);
                default: return new PixelLayout(4, 1, false);
            }
        }

        public static PixelLayout Of(RenderTextureFormat f)
        {
            switch (f)
            {
                case RenderTextureFormat.ARGBHalf: return new PixelLayout(4, 2, true);
                case RenderTextureFormat.ARGBFloat: case RenderTextureFormat.DefaultHDR: return new PixelLayout(4, 4, true);
                case RenderTextureFormat.RGFloat: return new PixelLayout(2, 4, true);
                case RenderTextureFormat.RGHalf: return new PixelLayout(2, 2, true);
                case RenderTextureFormat.RFloat: case RenderTextureFormat.Depth: return new PixelLayout(1, 4, true);
                case RenderTextureFormat.RHalf: return new PixelLayout(1, 2, true);
                case RenderTextureFormat.R8: return new PixelLayout(1, 1, false);
                case RenderTextureFormat.R16: return new PixelLayout(1, 2, false);
                case RenderTextureFormat.RG16: return new PixelLayout(2, 1, false);
                case RenderTextureFormat.RG32: return new PixelLayout(2, 2, false);
                case RenderTextureFormat.ARGB64: case RenderTextureFormat.RGBAUShort: return new PixelLayout(4, 2, false);
                case RenderTextureFormat.RGB111110Float: return new PixelLayout(3, 2, true);
                default: return new PixelLayout(4, 1, false);
            }
        }

        /// <summary>The colour as this format stores it (quantized, missing channels filled like Unity reads them).</summary>
        public Color Store(Color c)
        {
            float r = Q(c.r), g = Q(c.g), b = Q(c.b), a = Q(c.a);
            switch (Channels)
            {
                case 0: return new Color(0f, 0f, 0f, a);
                case 1: return new Color(r, 0f, 0f, 1f);
                case 2: return new Color(r, g, 0f, 1f);
                case 3: return new Color(r, g, b, 1f);
                default: return new Color(r, g, b, a);
            }
        }

        private float Q(float v)
        {
            if (IsFloat)
            {
                return Bytes == 2 ? (float)(Half)v : v;
            }
            if (float.IsNaN(v)) { v = 0f; }
            v = v < 0f ? 0f : (v > 1f ? 1f : v);
            float max = Bytes == 1 ? 255f : 65535f;
            return (float)Math.Round(v * max) / max;
        }
    }
}
