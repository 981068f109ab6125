using UnityEngine;

namespace JalnoNor.Gltf
{
    /// <summary>One submesh to export, placed in the model root's space, with its color texture.</summary>
    public class GlbExportPart
    {
        public string name;
        public Mesh mesh;
        public int submeshIndex;
        /// <summary>Maps the mesh's vertices into the model root's space.</summary>
        public Matrix4x4 toRootLocal = Matrix4x4.identity;
        /// <summary>The painted color texture, or null for an untextured part.</summary>
        public Texture2D texture;
        /// <summary>The positional submesh index the part came from.</summary>
        public int positional = -1;

        public static GlbExportPart FromSubmesh(string name, Mesh mesh, int submeshIndex, Matrix4x4 toRootLocal, Texture2D texture)
        {
            return new GlbExportPart { name = name, mesh = mesh, submeshIndex = submeshIndex, toRootLocal = toRootLocal, texture = texture };
        }
    }
}
