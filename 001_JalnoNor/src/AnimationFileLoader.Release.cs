using System.Collections.Generic;
using UnityEngine;

public partial class AnimationFileLoader
{
    /// <summary>
    /// Destroys what the animation file brought in besides its clips: meshes, materials and their
    /// textures under the imported root. The clips themselves are kept.
    /// </summary>
    private void ReleaseImportedAssets(GameObject imported)
    {
        if (imported == null) return;
        var released = new HashSet<Object>();
        foreach (MeshFilter filter in imported.GetComponentsInChildren<MeshFilter>(true))
            Release(filter.sharedMesh, released);
        foreach (Renderer renderer in imported.GetComponentsInChildren<Renderer>(true))
        {
            var skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null) Release(skinned.sharedMesh, released);
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null) continue;
                Release(material.mainTexture, released);
                Release(material, released);
            }
        }
    }

    private static void Release(Object asset, HashSet<Object> released)
    {
        if (asset != null && released.Add(asset)) Destroy(asset);
    }
}
