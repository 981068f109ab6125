namespace JalnoNor.Gltf
{
    /// <summary>One glTF buffer view: a byte range of the single buffer.</summary>
    public class GltfBufferView
    {
        public int byteOffset;
        public int byteLength;
        /// <summary>0 for tightly packed data.</summary>
        public int byteStride;
        /// <summary>34962 ARRAY_BUFFER, 34963 ELEMENT_ARRAY_BUFFER, 0 for images and other data.</summary>
        public int target;
    }
}
