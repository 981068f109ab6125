using UnityEngine;

/// <summary>
/// Carries a skinned mesh's bone weights across a rebuild that splits or reorders vertices: the
/// skin is captured from the source mesh, re-indexed through the rebuild's output-to-source vertex
/// map, and put on the new mesh.
/// </summary>
public class MeshSkinRemapper : MonoBehaviour
{
    /// <summary>The skinned renderer of an object: on it, else below it, else above it.</summary>
    public SkinnedMeshRenderer FindSkinnedRenderer(GameObject owner)
    {
        if (owner == null) return null;
        SkinnedMeshRenderer smr = owner.GetComponent<SkinnedMeshRenderer>();
        if (smr == null) smr = owner.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (smr == null) smr = owner.GetComponentInParent<SkinnedMeshRenderer>();
        return smr;
    }

    /// <summary>The mesh's skin with the renderer's bones; null when the mesh has no weights or bind poses.</summary>
    public MeshSkinData Capture(SkinnedMeshRenderer smr, Mesh mesh)
    {
        if (mesh == null || mesh.bindposeCount == 0) return null;
        BoneWeight[] weights = mesh.boneWeights;
        if (weights == null || weights.Length != mesh.vertexCount) return null;
        MeshSkinData data = new MeshSkinData
        {
            boneWeights = weights,
            bindposes = mesh.bindposes,
            bones = smr != null ? smr.bones : null,
            rootBone = smr != null ? smr.rootBone : null,
        };
        if (!data.IsValid())
        {
            Debug.LogWarning("[MeshSkinRemapper] '" + mesh.name + "' has bind poses but its bones could not be read.");
            return null;
        }
        return data;
    }

    /// <summary>A copy of the skin whose vertex i takes the weights of source vertex xrefs[i]; null on a bad map.</summary>
    public MeshSkinData Remap(MeshSkinData skin, int[] xrefs)
    {
        if (skin == null || !skin.IsValid() || xrefs == null) return null;
        BoneWeight[] w = new BoneWeight[xrefs.Length];
        for (int i = 0; i < xrefs.Length; i++)
        {
            int src = xrefs[i];
            if (src < 0 || src >= skin.boneWeights.Length) return null;
            w[i] = skin.boneWeights[src];
        }
        return new MeshSkinData { boneWeights = w, bindposes = skin.bindposes, bones = skin.bones, rootBone = skin.rootBone };
    }

    /// <summary>Puts the skin's weights and bind poses on the mesh; false when the vertex counts differ.</summary>
    public bool ApplyToMesh(Mesh mesh, MeshSkinData skin)
    {
        if (mesh == null || skin == null || !skin.IsValid() || skin.boneWeights.Length != mesh.vertexCount) return false;
        mesh.boneWeights = skin.boneWeights;
        mesh.bindposes = skin.bindposes;
        return true;
    }
}
