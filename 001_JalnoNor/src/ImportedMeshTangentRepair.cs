using System.Collections.Generic;
using UnityEngine;

/// <summary>Mends the damaged tangents the imported model's meshes came with.</summary>
public static class ImportedMeshTangentRepair
{
    /// <summary>Mends every mesh under the model once; returns how many tangents were mended.</summary>
    public static int RepairModel(GameObject model)
    {
        if (model == null) return 0;
        var seen = new HashSet<Mesh>();
        int mended = 0;
        foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh != null && seen.Add(filter.sharedMesh)) mended += MeshTangentSanitizer.Sanitize(filter.sharedMesh);
        foreach (SkinnedMeshRenderer skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (skinned.sharedMesh != null && seen.Add(skinned.sharedMesh)) mended += MeshTangentSanitizer.Sanitize(skinned.sharedMesh);
        return mended;
    }
}
