// Stand-in for the XDPaint package: reads and writes the pixels of the RenderTextures it composites.
using UnityEngine;

namespace XDPaint.Core
{
    /// <summary>CPU pixel transfer for RenderTextures, through a same-size Texture2D and Graphics.CopyTexture.</summary>
    internal static class Pixels
    {
        /// <summary>All pixels of the texture, bottom row first.</summary>
        public static Color[] Read(RenderTexture rt)
        {
            Texture2D tex = ReadTexture(rt);
            Color[] px = tex.GetPixels();
            Object.DestroyImmediate(tex);
            return px;
        }

        /// <summary>A new readable texture (owned by the caller) with the pixels of <paramref name="source"/>.</summary>
        public static Texture2D ReadTexture(Texture source)
        {
            Texture2D tex = new Texture2D(source.width, source.height, TextureFormat.RGBAFloat, false);
            Graphics.CopyTexture(source, tex);
            return tex;
        }

        /// <summary>Replaces the pixels of the texture with <paramref name="px"/> (same size).</summary>
        public static void Write(RenderTexture rt, Color[] px)
        {
            Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBAFloat, false);
            tex.SetPixels(px);
            tex.Apply(false);
            Graphics.CopyTexture(tex, rt);
            Object.DestroyImmediate(tex);
        }

        /// <summary>A new texture that keeps pixels, the size of the canvas.</summary>
        public static RenderTexture NewTarget(int width, int height, string name)
        {
            RenderTexture rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            rt.name = name;
            rt.Create();
            return rt;
        }

        /// <summary>Frees a texture made by <see cref="NewTarget"/>.</summary>
        public static void Free(RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release();
            Object.Destroy(rt);
        }
    }
}
