namespace JalnoNor.Gltf
{
    /// <summary>
    /// One mesh primitive to write. A part with no texture (imageView
    /// &lt; 0 or no UVs) is written with a plain baseColorFactor rather than
    /// being dropped.
    /// </summary>
    public class GltfWritePart
    {
        public string name = "Part";
        public int positionAccessor = -1, normalAccessor = -1, uvAccessor = -1, indexAccessor = -1;
        public int imageView = -1;
        /// <summary>
        /// Both an image view and UVs are required; otherwise the material uses baseColorFactor.
        /// </summary>
        public bool HasTexture { get { return imageView >= 0 && uvAccessor >= 0; } }
    }
}
