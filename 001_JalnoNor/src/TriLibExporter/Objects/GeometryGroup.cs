using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Represents a mesh to export, shared by every model that uses it.</summary>
    public class GeometryGroup : ObjectBase
    {
        public readonly Mesh Mesh;

        /// <summary>Blend shape names, or null when the mesh has none.</summary>
        public string[] BlendShapes;

        public GeometryGroup(AssetWriterContext assetWriterContext, Mesh mesh) : base(assetWriterContext, mesh.name)
        {
            Mesh = mesh;
            assetWriterContext.GeometryGroupMapping[mesh] = this;
        }
    }
}
