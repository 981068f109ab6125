using UnityEngine;

/// <summary>A mesh's skinning as captured before a rebuild: per-vertex bone weights, bind poses and the renderer's bones.</summary>
public class MeshSkinData
{
    public BoneWeight[] boneWeights;
    public Matrix4x4[] bindposes;
    public Transform[] bones;
    public Transform rootBone;

    /// <summary>True when there are weights, bind poses and a bone for every bind pose.</summary>
    public bool IsValid()
    {
        return boneWeights != null && boneWeights.Length > 0 && bindposes != null && bindposes.Length > 0
            && bones != null && bones.Length >= bindposes.Length;
    }
}
