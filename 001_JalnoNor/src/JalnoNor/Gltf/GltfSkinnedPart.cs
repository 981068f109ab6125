namespace JalnoNor.Gltf
{
    /// <summary>
    /// One mesh primitive of the skinned export: GltfWritePart's geometry
    /// and texture, plus the two attribute accessors and skin assignment
    /// the deformation requires. A part without a complete skin assignment
    /// (see <see cref="HasSkin"/>) is written as a plain (unbound) primitive.
    /// </summary>
    public class GltfSkinnedPart
    {
        public string name = "Part";
        public int positionAccessor = -1, normalAccessor = -1, uvAccessor = -1, indexAccessor = -1;
        public int imageView = -1;
        public int jointsAccessor = -1, weightsAccessor = -1;
        public int skinIndex = -1;
        /// <summary>
        /// Both a color image and UVs are needed; a part lacking either gets a factor-only
        /// material.
        /// </summary>
        public bool HasTexture { get { return imageView >= 0 && uvAccessor >= 0; } }
        /// <summary>
        /// All three indices are needed, or the part's node and primitive are written without skin
        /// data.
        /// </summary>
        public bool HasSkin { get { return skinIndex >= 0 && jointsAccessor >= 0 && weightsAccessor >= 0; } }
    }
}
