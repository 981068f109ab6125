// Stand-in for the Unity engine (UnityEngine.Cubemap, WebCamTexture): cube faces kept on the CPU; no camera device.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A cube texture: six square faces of pixels (row 0 at the bottom).</summary>
    public class Cubemap : Texture
    {
        private Color[][] _faces = new Color[6][];
        private PixelLayout _layout;

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            base.width = base.height = Math.Max(1, width);
            format = textureFormat;
            _layout = PixelLayout.Of(textureFormat);
            dimension = TextureDimension.Cube;
            for (int i = 0; i < 6; i++)
            {
                _faces[i] = new Color[base.width * base.width];
            }
        }

        public TextureFormat format { get; }

        internal override PixelLayout Layout => _layout;

        private Color[] Face(CubemapFace face) => _faces[Math.Clamp((int)face, 0, 5)];

        public Color[] GetPixels(CubemapFace face, int miplevel = 0) => (Color[])Face(face).Clone();

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel = 0)
        {
            if (miplevel != 0)
            {
                return;
            }
            Color[] f = Face(face);
            if (colors == null || colors.Length < f.Length)
            {
                throw new ArgumentException("Cubemap.SetPixels: array size does not match the face.");
            }
            for (int i = 0; i < f.Length; i++)
            {
                f[i] = _layout.Store(colors[i]);
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => IncrementUpdate();

        internal override Object CloneObject()
        {
            var c = (Cubemap)base.CloneObject();
            c._faces = new Color[6][];
            for (int i = 0; i < 6; i++)
            {
                c._faces[i] = (Color[])_faces[i].Clone();
            }
            return c;
        }
    }

    /// <summary>A camera device as listed by WebCamTexture.devices.</summary>
    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    /// <summary>A webcam feed. No camera device exists here: devices is empty and Play starts nothing.</summary>
    public class WebCamTexture : Texture
    {
        public WebCamTexture() : this(string.Empty, 0, 0, 0)
        {
        }

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            this.deviceName = deviceName;
            base.width = 16;
            base.height = 16;
        }

        /// <summary>No devices are attached.</summary>
        public static WebCamDevice[] devices => Array.Empty<WebCamDevice>();

        public string deviceName { get; set; }
        public bool isPlaying { get; private set; }
        public bool didUpdateThisFrame => false;
        public bool videoVerticallyMirrored => false;

        /// <summary>Without a device nothing starts (isPlaying stays false).</summary>
        public void Play()
        {
        }

        public void Stop() => isPlaying = false;

        public Color32[] GetPixels32() => new Color32[width * height];
    }
}
