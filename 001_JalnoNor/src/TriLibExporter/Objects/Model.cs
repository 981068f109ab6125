using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Represents one GameObject of the exported hierarchy with what it carries.</summary>
    public class Model : ObjectBase
    {
        public readonly GameObject GameObject;
        public Model Parent;
        public List<Model> Children;
        public GeometryGroup GeometryGroup;
        public MaterialGroup MaterialGroup;
        public Light Light;
        public Camera Camera;
        /// <summary>The bones skinning this model's mesh, in the renderer's bone order.</summary>
        public List<Model> Bones;
        public Model RootBone;
        public bool IsBone;
        public bool IsRootBone;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public Vector3 LocalScale;
        /// <summary>Local-to-world matrix at bind time.</summary>
        public Matrix4x4 BindPose = Matrix4x4.identity;

        public Model(AssetWriterContext assetWriterContext, GameObject gameObject) : base(assetWriterContext, gameObject.name)
        {
            GameObject = gameObject;
            var t = gameObject.transform;
            LocalPosition = t.localPosition;
            LocalRotation = t.localRotation;
            LocalScale = t.localScale;
            BindPose = t.localToWorldMatrix;
        }

        public bool Static => GameObject.isStatic;

        /// <summary>This model and every model below it, depth first.</summary>
        public IEnumerable<Model> GetAllChildren()
        {
            yield return this;
            if (Children == null) yield break;
            foreach (var child in Children)
            {
                foreach (var model in child.GetAllChildren())
                {
                    yield return model;
                }
            }
        }

        /// <summary>Takes the current world matrix as the bind pose.</summary>
        public void UpdateBindPose()
        {
            BindPose = GameObject.transform.localToWorldMatrix;
        }

        /// <summary>
        /// Two negative scale axes are the same as a half turn about the third: the scale is made
        /// positive and the turn goes into the rotation. One or three negative axes mirror the
        /// geometry and stay as they are.
        /// </summary>
        public void FixNegativeScale()
        {
            int negative = (LocalScale.x < 0f ? 1 : 0) + (LocalScale.y < 0f ? 1 : 0) + (LocalScale.z < 0f ? 1 : 0);
            if (negative == 2)
            {
                Vector3 axis = LocalScale.x >= 0f ? Vector3.right : LocalScale.y >= 0f ? Vector3.up : Vector3.forward;
                LocalRotation = LocalRotation * Quaternion.AngleAxis(180f, axis);
                LocalScale = new Vector3(Mathf.Abs(LocalScale.x), Mathf.Abs(LocalScale.y), Mathf.Abs(LocalScale.z));
            }
            if (Children == null) return;
            foreach (var child in Children)
            {
                child.FixNegativeScale();
            }
        }
    }
}
