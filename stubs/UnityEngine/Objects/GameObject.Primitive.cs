// Stand-in for the Unity engine (UnityEngine.GameObject.CreatePrimitive): built-in meshes from PrimitiveMeshes, one shared mesh per type.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>New object named after the type, with MeshFilter (the shared built-in mesh), MeshRenderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (!primitiveMeshes.TryGetValue(type, out Mesh mesh) || mesh == null)
            {
                mesh = PrimitiveMeshes.Create(type);
                if (string.IsNullOrEmpty(mesh.name)) mesh.name = type.ToString();
                primitiveMeshes[type] = mesh;
            }
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }
}
