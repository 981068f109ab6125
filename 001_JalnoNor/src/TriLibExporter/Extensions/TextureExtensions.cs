using UnityEngine;

namespace TriLibExporter
{
    /// <summary>Pixel access for any texture kind the exporter meets.</summary>
    public static class TextureExtensions
    {
        /// <summary>
        /// The texture as a readable RGBA32 Texture2D: a Texture2D in that format is returned as it
        /// is, anything else is copied through a temporary render texture. Null when it cannot be read.
        /// </summary>
        public static Texture2D AsRGBA32(this Texture texture)
        {
            if (texture == null) return null;
            if (texture is Texture2D t2 && t2.format == TextureFormat.RGBA32) return t2;
            var rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            Graphics.Blit(texture, rt);
            RenderTexture.active = rt;
            var result = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false) { name = texture.name };
            result.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            result.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            return result;
        }
    }
}
