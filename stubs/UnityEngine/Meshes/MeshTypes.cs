// Stand-in for the Unity engine (mesh value types: MeshTopology, BoneWeight, SubMeshDescriptor, IndexFormat,
// VertexAttribute, MeshUpdateFlags, PrimitiveType).
namespace UnityEngine
{
    /// <summary>How the indices of a submesh are read.</summary>
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5,
    }

    /// <summary>The primitives GameObject.CreatePrimitive builds.</summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    /// <summary>Up to four bone influences of one vertex.</summary>
    public struct BoneWeight
    {
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Size of one index in the index buffer.</summary>
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    /// <summary>Vertex data channels.</summary>
    public enum VertexAttribute
    {
        Position = 0,
        Normal,
        Tangent,
        Color,
        TexCoord0,
        TexCoord1,
        TexCoord2,
        TexCoord3,
        TexCoord4,
        TexCoord5,
        TexCoord6,
        TexCoord7,
        BlendWeight,
        BlendIndices,
    }

    /// <summary>Flags controlling what a mesh update recomputes or checks.</summary>
    [System.Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8,
    }

    /// <summary>A range of the mesh's index buffer drawn as one submesh.</summary>
    public struct SubMeshDescriptor
    {
        public int indexStart;
        public int indexCount;
        public MeshTopology topology;
        public int baseVertex;
        public int firstVertex;
        public int vertexCount;
        public Bounds bounds;

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default(Bounds);
        }
    }
}
