using UnityEngine;

namespace TriLibExporter
{
    /// <summary>
    /// Reads material properties that a shader may not have: a missing property gives null or the
    /// default instead of an error.
    /// </summary>
    public static class MaterialExtensions
    {
        public static Texture GetTextureSafe(this Material material, string name)
        {
            return material != null && material.HasProperty(name) ? material.GetTexture(name) : null;
        }

        public static Color GetColorSafe(this Material material, string name)
        {
            return material != null && material.HasProperty(name) ? material.GetColor(name) : default;
        }

        public static float GetFloatSafe(this Material material, string name)
        {
            return material != null && material.HasProperty(name) ? material.GetFloat(name) : 0f;
        }
    }
}
