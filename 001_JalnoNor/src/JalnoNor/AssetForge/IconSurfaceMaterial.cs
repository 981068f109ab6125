using UnityEngine;

namespace JalnoNor.AssetForge
{
    /// <summary>The unlit materials of the icon square: the painted face and its flat-colour frame and backdrop.</summary>
    public static class IconSurfaceMaterial
    {
        /// <summary>
        /// The painted face: unlit so the icon shows exactly the colours painted, whatever the
        /// scene light, carrying <paramref name="baseTexture"/> as its base map.
        /// </summary>
        public static Material BuildPaintMaterial(string name, Texture2D baseTexture)
        {
            Material m = Unlit(string.IsNullOrEmpty(name) ? "IconSurface" : name, Color.white);
            if (baseTexture != null)
            {
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", baseTexture);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", baseTexture);
            }
            return m;
        }

        /// <summary>A flat unlit colour with no texture, for the outline rims and the backdrop.</summary>
        public static Material BuildBackdropMaterial(Color color)
        {
            return Unlit("IconBackdrop", color);
        }

        private static Material Unlit(string name, Color color)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Texture");
            Material m = new Material(shader) { name = name, color = color };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            m.SetShaderPassEnabled("ShadowCaster", false);
            return m;
        }
    }
}
