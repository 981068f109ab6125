/*
 * Makes a 4x4 transparent white texture and, through EnsureOn, adds it as the albedo of a material
 * set that has other channels but no albedo.
 */
using UnityEngine;

namespace JalnoNor.PBR
{
    // A transparent white 4x4 texture used as the albedo of a material set
    // that has none.
    public static class PlaceholderAlbedo
    {
        public const int Size = 4;

        public static Texture2D Blank(string nameHint)
        {
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false);
            // An empty or null hint gives the bare base name.
            tex.name = string.IsNullOrEmpty(nameHint) ? "PlaceholderAlbedo" : "PlaceholderAlbedo_" + nameHint;
            Color32[] pixels = new Color32[Size * Size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 0);
            tex.SetPixels32(pixels);
            // No mipmaps are generated, and the texture stays CPU-readable.
            tex.Apply(false, false);
            return tex;
        }

        public static bool EnsureOn(OnlineMaterialSet set)
        {
            if (set == null) return false;
            // An empty set is left empty rather than given a lone placeholder.
            if (set.Count == 0) return false;
            if (set.Has(PaintChannel.Albedo)) return false;
            string title = set.asset != null ? set.asset.title : "";
            set.Add(PaintChannel.Albedo, Blank(title));
            // True only when a placeholder was actually added.
            return true;
        }
    }
}
