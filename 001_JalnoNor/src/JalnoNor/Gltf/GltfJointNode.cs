using UnityEngine;

namespace JalnoNor.Gltf
{
    /// <summary>One joint node of the skinned export: its name, parent joint (-1 for a root) and local TRS in glTF axes.</summary>
    public class GltfJointNode
    {
        public string name = "Joint";
        public int parentIndex = -1;
        public Vector3 translation = Vector3.zero;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 scale = Vector3.one;

        /// <summary>True when the local transform is (near enough) identity, so the node can omit it.</summary>
        public bool IsIdentity()
        {
            const float eps = 1e-6f;
            return translation.sqrMagnitude < eps
                && Mathf.Abs(rotation.x) < eps && Mathf.Abs(rotation.y) < eps && Mathf.Abs(rotation.z) < eps
                && Mathf.Abs(Mathf.Abs(rotation.w) - 1f) < eps
                && (scale - Vector3.one).sqrMagnitude < eps;
        }
    }
}
