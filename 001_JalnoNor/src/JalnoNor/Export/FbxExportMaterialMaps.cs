using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Everything one submesh contributes to the FBX's own material: its texture maps, the base
    /// scalars and the base color tint.
    /// </summary>
    public class FbxExportMaterialMaps
    {
        /// <summary>Positional submesh this set belongs to, or -1 for a whole-model set.</summary>
        public int positional = -1;
        public Texture2D baseColor;
        public Texture2D normal;
        public Texture2D metallic;
        public Texture2D smoothness;
        public Texture2D occlusion;
        public Texture2D height;

        /// <summary>False for a set whose textures are owned elsewhere - they must not be destroyed here.</summary>
        public bool ownsTextures = true;

        public float baseMetallic;
        /// <summary>
        /// Used when no smoothness map is present; 0.5 is the midpoint of the 0-1 range.
        /// </summary>
        public float baseSmoothness = 0.5f;
        public Color baseColorTint = Color.white;

        /// <summary>One token per map family that is actually present, for the summary line.</summary>
        public string Describe()
        {
            var s = new System.Text.StringBuilder();
            if (baseColor != null) s.Append("color ");
            if (normal != null) s.Append("normal ");
            if (metallic != null) s.Append("metallic ");
            if (smoothness != null) s.Append("smoothness ");
            if (occlusion != null) s.Append("ao ");
            if (height != null) s.Append("height ");
            // Trailing space trimmed; an empty set reads "no maps" rather than an empty token.
            return s.Length > 0 ? s.ToString().TrimEnd() : "no maps";
        }

        /// <summary>
        /// Frees the owned textures; a set that does not own them only drops its references.
        /// </summary>
        public void DestroyTextures()
        {
            // Borrowed textures are only dereferenced; destroying them would break their owner.
            if (!ownsTextures)
            {
                baseColor = normal = metallic = smoothness = occlusion = height = null;
                return;
            }
            Kill(ref baseColor);
            Kill(ref normal);
            Kill(ref metallic);
            Kill(ref smoothness);
            Kill(ref occlusion);
            Kill(ref height);
        }

        static void Kill(ref Texture2D t)
        {
            if (t != null) Object.Destroy(t);
            // Nulled even when already null, so calling DestroyTextures twice is harmless.
            t = null;
        }
    }
}
