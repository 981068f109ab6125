// Stand-in for the Unity engine (UnityEngine.Texture2D): pixels kept on the CPU as colours; no GPU.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>A 2D texture whose pixels live on the CPU (row 0 is the bottom row, as in Unity).</summary>
    public class Texture2D : Texture
    {
        private Color[] _px;
        private TextureFormat _format;
        private PixelLayout _layout;
        private bool _mipChain;
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Init(width, height, textureFormat, mipChain);
            this.linear = linear;
        }

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            Init(width, height, GraphicsFormatUtility.GetTextureFormat(format), (flags & TextureCreationFlags.MipChain) != 0);
            linear = !GraphicsFormatUtility.IsSRGBFormat(format);
        }

        private void Init(int w, int h, TextureFormat f, bool mipChain)
        {
            base.width = Math.Max(1, w);
            base.height = Math.Max(1, h);
            _format = f;
            _layout = PixelLayout.Of(f);
            _mipChain = mipChain;
            _px = new Color[base.width * base.height];
            Color fill = _layout.Store(new Color(0f, 0f, 0f, 0f));
            if (fill.a != 0f || fill.r != 0f)
            {
                Array.Fill(_px, fill);
            }
        }

        /// <summary>True when created as linear (not sRGB) data.</summary>
        internal bool linear { get; private set; }

        public override int width { get => base.width; set => throw new InvalidOperationException("Texture2D.width is read-only; use Reinitialize."); }
        public override int height { get => base.height; set => throw new InvalidOperationException("Texture2D.height is read-only; use Reinitialize."); }
        public TextureFormat format => _format;
        public override bool isReadable => _readable;
        public override int mipmapCount => _mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
        public override GraphicsFormat graphicsFormat { get => GraphicsFormatUtility.GetGraphicsFormat(_format, !linear); set { } }
        internal override Color[] CpuPixels => _px;
        internal override PixelLayout Layout => _layout;



        private static Texture2D _white, _black, _normal;

        public static Texture2D whiteTexture => _white != null ? _white : (_white = Solid(new Color(1f, 1f, 1f, 1f), "UnityWhite"));
        public static Texture2D blackTexture => _black != null ? _black : (_black = Solid(new Color(0f, 0f, 0f, 0f), "UnityBlack"));
        public static Texture2D normalTexture => _normal != null ? _normal : (_normal = Solid(new Color(0.5f, 0.5f, 1f, 0.5f), "UnityNormalMap"));

        private static Texture2D Solid(Color c, string name)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Array.Fill(t._px, c);
            return t;
        }

        private int MipSize(int size, int mip) => Math.Max(1, size >> mip);

        /// <summary>Pixels of a mip level (level 0 is the stored array; higher levels are box-filtered on demand).</summary>
        private Color[] Mip(int level, out int w, out int h)
        {
            w = width;
            h = height;
            Color[] src = _px;
            for (int l = 0; l < level; l++)
            {
                int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
                var dst = new Color[nw * nh];
                for (int y = 0; y < nh; y++)
                {
                    for (int x = 0; x < nw; x++)
                    {
                        int x0 = Math.Min(w - 1, x * 2), x1 = Math.Min(w - 1, x * 2 + 1);
                        int y0 = Math.Min(h - 1, y * 2), y1 = Math.Min(h - 1, y * 2 + 1);
                        Color s = Add(Add(src[y0 * w + x0], src[y0 * w + x1]), Add(src[y1 * w + x0], src[y1 * w + x1]));
                        dst[y * nw + x] = _layout.Store(new Color(s.r * 0.25f, s.g * 0.25f, s.b * 0.25f, s.a * 0.25f));
                    }
                }
                src = dst;
                w = nw;
                h = nh;
            }
            return src;
        }

        private static Color Add(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);

        public Color GetPixel(int x, int y)
        {
            return _px[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)];
        }

        public Color GetPixelBilinear(float u, float v) => SampleBilinear(u, v);

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                _px[y * width + x] = _layout.Store(color);
            }
        }

        public Color[] GetPixels() => GetPixels(0);

        public Color[] GetPixels(int miplevel)
        {
            return miplevel == 0 ? (Color[])_px.Clone() : Mip(miplevel, out _, out _);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) => GetPixels(x, y, blockWidth, blockHeight, 0);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            Color[] src = miplevel == 0 ? _px : Mip(miplevel, out _, out _);
            int w = MipSize(width, miplevel), h = MipSize(height, miplevel);
            if (x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h)
            {
                throw new ArgumentException("Texture2D.GetPixels: block is outside the texture.");
            }
            var res = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(src, (y + row) * w + x, res, row * blockWidth, blockWidth);
            }
            return res;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors, 0);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) => SetPixels(x, y, blockWidth, blockHeight, colors, 0);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            // Writes to any mip level above 0 are silently dropped, whereas Unity stores them.
            // Here the mips are always rebuilt from level 0 by Mip when they are read.
            if (miplevel != 0)
            {
                return;
            }
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Texture2D.SetPixels: array size does not match the block.");
            }
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height)
            {
                throw new ArgumentException("Texture2D.SetPixels: block is outside the texture.");
            }
            for (int row = 0; row < blockHeight; row++)
            {
                int d = (y + row) * width + x, s = row * blockWidth;
                for (int i = 0; i < blockWidth; i++)
                {
                    _px[d + i] = _layout.Store(colors[s + i]);
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < _px.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels32: array size does not match the texture.");
            }
            for (int i = 0; i < _px.Length; i++)
            {
                _px[i] = _layout.Store(ToColor(colors[i]));
            }
        }

        public Color32[] GetPixels32() => GetPixels32(0);

        public Color32[] GetPixels32(int miplevel)
        {
            Color[] src = miplevel == 0 ? _px : Mip(miplevel, out _, out _);
            var res = new Color32[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                res[i] = ToColor32(src[i]);
            }
            return res;
        }



        internal static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        internal static Color32 ToColor32(Color c)
        {
            return new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        }

        internal static byte B(float v)
        {
            if (float.IsNaN(v)) { return 0; }
            return (byte)Math.Round((v < 0f ? 0f : (v > 1f ? 1f : v)) * 255f);
        }

        /// <summary>
        /// Apply only bumps updateCount. Nothing is uploaded to a GPU, updateMipmaps is ignored,
        /// and lower mips are box-filtered from level 0 on each read rather than regenerated here.
        /// </summary>
        public void Apply()
        {
            updateCount++;
        }

        public void Apply(bool updateMipmaps)
        {
            updateCount++;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            updateCount++;
            if (makeNoLongerReadable)
            {
                // Only the isReadable flag changes, so GetPixels and SetPixels keep working
                // afterwards. Unity throws when pixels are read from a texture that is not
                // readable.
                _readable = false;
            }
        }

        public bool Reinitialize(int width, int height)
        {
            return Reinitialize(width, height, _format, _mipChain);
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            // Always reports success and leaves the linear setting unchanged. Unity returns false
            // when it cannot reinitialize.
            Init(width, height, format, hasMipMap);
            return true;
        }

        /// <summary>Copies a rect of RenderTexture.active (bottom-left origin) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active RenderTexture, Unity reads the screen's back buffer. This stub has no
            // screen contents: it writes opaque black for each pixel inside Screen's size and
            // transparent black for source pixels outside it. recalculateMipMaps is ignored.
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            Color[] src = rt != null ? rt.CpuPixels : null;
            int rw = rt != null ? rt.width : Screen.width;
            int rh = rt != null ? rt.height : Screen.height;
            for (int y = 0; y < sh; y++)
            {
                int ty = destY + y, ry = sy + y;
                if (ty < 0 || ty >= height)
                {
                    continue;
                }
                for (int x = 0; x < sw; x++)
                {
                    int tx = destX + x, rx = sx + x;
                    if (tx < 0 || tx >= width)
                    {
                        continue;
                    }
                    bool inside = rx >= 0 && ry >= 0 && rx < rw && ry < rh;
                    Color c = inside && src != null ? src[ry * rw + rx] : new Color(0f, 0f, 0f, inside ? 1f : 0f);
                    _px[ty * width + tx] = _layout.Store(c);
                }
            }
        }

        /// <summary>The pixels encoded in this texture's format (rows from the bottom).</summary>
        public byte[] GetRawTextureData()
        {
            // Only level 0 is encoded, even with a mip chain. Compressed or packed formats (DXT,
            // BC, RGB565, 4444) come out as one to four bytes per channel, so both the size and
            // the bytes differ from Unity's raw data.
            int pb = _layout.PixelBytes;
            var data = new byte[_px.Length * pb];
            for (int i = 0; i < _px.Length; i++)
            {
                WritePixel(data, i * pb, _px[i]);
            }
            return data;
        }

        public void LoadRawTextureData(byte[] data)
        {
            // Expects only level-0 bytes in this stub's own layout. Data taken from Unity that
            // holds mips or block compression will not decode the same way.
            int pb = _layout.PixelBytes;
            if (data == null || data.Length < _px.Length * pb)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            for (int i = 0; i < _px.Length; i++)
            {
                _px[i] = ReadPixel(data, i * pb);
            }
        }

        private float[] Channels(Color c)
        {
            switch (_format)
            {
                case TextureFormat.Alpha8: return new[] { c.a };
                case TextureFormat.ARGB32: return new[] { c.a, c.r, c.g, c.b };
                case TextureFormat.BGRA32: return new[] { c.b, c.g, c.r, c.a };
                default:
                    float[] all = { c.r, c.g, c.b, c.a };
                    Array.Resize(ref all, Math.Max(1, _layout.Channels));
                    return all;
            }
        }

        private void WritePixel(byte[] d, int o, Color c)
        {
            float[] ch = Channels(c);
            for (int i = 0; i < ch.Length; i++, o += _layout.Bytes)
            {
                float v = ch[i];
                if (_layout.IsFloat && _layout.Bytes == 4) { BitConverter.TryWriteBytes(new Span<byte>(d, o, 4), v); }
                else if (_layout.IsFloat) { BitConverter.TryWriteBytes(new Span<byte>(d, o, 2), (Half)v); }
                else if (_layout.Bytes == 2) { BitConverter.TryWriteBytes(new Span<byte>(d, o, 2), (ushort)Math.Round(Math.Clamp(v, 0f, 1f) * 65535f)); }
                else { d[o] = B(v); }
            }
        }

        private Color ReadPixel(byte[] d, int o)
        {
            int n = Math.Max(1, _layout.Channels);
            var ch = new float[n];
            for (int i = 0; i < n; i++, o += _layout.Bytes)
            {
                if (_layout.IsFloat && _layout.Bytes == 4) { ch[i] = BitConverter.ToSingle(d, o); }
                else if (_layout.IsFloat) { ch[i] = (float)BitConverter.ToHalf(d, o); }
                else if (_layout.Bytes == 2) { ch[i] = BitConverter.ToUInt16(d, o) / 65535f; }
                else { ch[i] = d[o] / 255f; }
            }
            switch (_format)
            {
                case TextureFormat.Alpha8: return new Color(0f, 0f, 0f, ch[0]);
                case TextureFormat.ARGB32: return new Color(ch[1], ch[2], ch[3], ch[0]);
                case TextureFormat.BGRA32: return new Color(ch[2], ch[1], ch[0], ch[3]);
            }
            return _layout.Store(new Color(ch[0], n > 1 ? ch[1] : 0f, n > 2 ? ch[2] : 0f, n > 3 ? ch[3] : 1f));
        }

        /// <summary>Replaces size, format and pixels (used by image decoding).</summary>
        internal void SetDecoded(int w, int h, TextureFormat f, Color[] px)
        {
            Init(w, h, f, _mipChain);
            for (int i = 0; i < _px.Length; i++)
            {
                _px[i] = _layout.Store(px[i]);
            }
        }
    }
}
