namespace JalnoNor.Gltf
{
    /// <summary>One glTF accessor: typed elements read from a buffer view.</summary>
    public class GltfAccessor
    {
        public int bufferView;
        /// <summary>5126 FLOAT, 5125 UNSIGNED_INT, 5123 UNSIGNED_SHORT, 5121 UNSIGNED_BYTE.</summary>
        public int componentType;
        public int count;
        /// <summary>"SCALAR", "VEC2", "VEC3", "VEC4" or "MAT4".</summary>
        public string type;
        /// <summary>Per-component bounds (required for POSITION), or null.</summary>
        public float[] min, max;
        public bool normalized;
    }
}
