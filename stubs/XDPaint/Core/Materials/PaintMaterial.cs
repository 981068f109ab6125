// Stand-in for the XDPaint package (PaintManager.Material): the painted object's material and texture slot.
using UnityEngine;

namespace XDPaint.Core.Materials
{
    /// <summary>
    /// Which material and texture property a PaintManager paints. On Init the renderer's material
    /// at the sub-mesh index is swapped for a copy that shows the result texture; Dispose puts it back.
    /// </summary>
    public class PaintMaterial
    {
        private Renderer renderer;
        private int materialIndex;
        private Material paintedMaterial;

        /// <summary>The material whose texture is painted (the renderer's material when left null).</summary>
        public Material SourceMaterial { get; set; }
        /// <summary>The texture property that holds the painted texture (e.g. _MainTex or _BaseMap).</summary>
        public string ShaderTextureName { get; set; } = "_MainTex";
        /// <summary>The texture the source material held in that property at Init (null when none).</summary>
        public Texture SourceTexture { get; private set; }
        /// <summary>Canvas width used when the source material has no texture.</summary>
        public int DefaultTextureWidth { get; set; } = 2048;
        /// <summary>Canvas height used when the source material has no texture.</summary>
        public int DefaultTextureHeight { get; set; } = 2048;

        /// <summary>True while a renderer shows the result (the copy of the source material is on it).</summary>
        internal bool Shown => paintedMaterial != null;

        internal void Init(Renderer target, int subMesh)
        {
            renderer = target;
            materialIndex = subMesh;
            if (SourceMaterial == null && renderer != null)
            {
                Material[] mats = renderer.sharedMaterials;
                if (subMesh >= 0 && subMesh < mats.Length) SourceMaterial = mats[subMesh];
            }
            SourceTexture = SourceMaterial != null && SourceMaterial.HasProperty(ShaderTextureName)
                ? SourceMaterial.GetTexture(ShaderTextureName)
                : null;
        }

        /// <summary>Puts a copy of the source material showing <paramref name="result"/> on the renderer.</summary>
        internal void Show(RenderTexture result)
        {
            if (SourceMaterial == null || renderer == null) return;
            Material[] mats = renderer.sharedMaterials;
            if (materialIndex < 0 || materialIndex >= mats.Length) return;
            paintedMaterial = new Material(SourceMaterial);
            paintedMaterial.SetTexture(ShaderTextureName, result);
            mats[materialIndex] = paintedMaterial;
            renderer.sharedMaterials = mats;
        }

        internal void Dispose()
        {
            if (paintedMaterial == null) return;
            if (renderer != null)
            {
                Material[] mats = renderer.sharedMaterials;
                if (materialIndex < mats.Length && mats[materialIndex] == paintedMaterial)
                {
                    mats[materialIndex] = SourceMaterial;
                    renderer.sharedMaterials = mats;
                }
            }
            Object.Destroy(paintedMaterial);
            paintedMaterial = null;
        }
    }
}
