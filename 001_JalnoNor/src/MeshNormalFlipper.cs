using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Flips a model's surfaces in place: reverses the triangle winding and negates
/// the normals and tangents of every mesh, then refreshes the mesh colliders
/// that use the flipped meshes.
/// </summary>
public class MeshNormalFlipper : MonoBehaviour
{
    public ModelImporter modelImporter;
    public AppManager appManager;

    public bool logChanges = true;

    [ContextMenu("Flip Current Model Normals")]
    public void FlipCurrentModel()
    {
        GameObject model = CurrentModel();
        if (model == null)
        {
            Debug.LogWarning("[MeshNormalFlipper] No current model to flip.");
            return;
        }
        FlipModel(model);
    }

    /// <summary>
    /// Flips every mesh under <paramref name="model"/>, each shared mesh once.
    /// </summary>
    public void FlipModel(GameObject model)
    {
        if (model == null) return;

        // The set records every mesh that was seen, flipped or not, and is later used to pick
        // which colliders to refresh.
        HashSet<Mesh> done = new HashSet<Mesh>();
        int flipped = 0;

        MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i] == null) continue;
            if (FlipMeshOnce(filters[i].sharedMesh, done)) flipped++;
        }

        SkinnedMeshRenderer[] smrs = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < smrs.Length; i++)
        {
            if (smrs[i] == null) continue;
            // A mesh shared with a MeshFilter is already in the set and is not flipped a second
            // time.
            if (FlipMeshOnce(smrs[i].sharedMesh, done)) flipped++;
        }

        RefreshColliders(model, done);

        if (logChanges)
            Debug.Log("[MeshNormalFlipper] flipped " + flipped + " mesh(es): winding reversed, normals and tangents negated, colliders refreshed.");
    }

    private bool FlipMeshOnce(Mesh mesh, HashSet<Mesh> done)
    {
        if (mesh == null || !done.Add(mesh)) return false;
        return FlipMesh(mesh);
    }

    /// <summary>
    /// Reverses the winding of every triangle sub-mesh and negates normals and
    /// tangent directions (the tangent sign is kept). A mesh without normals gets
    /// them recalculated from the new winding.
    /// </summary>
    public bool FlipMesh(Mesh mesh)
    {
        if (mesh == null) return false;
        if (!mesh.isReadable)
        {
            Debug.LogWarning("[MeshNormalFlipper] '" + mesh.name + "' is not readable; skipped.");
            return false;
        }

        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            // Only triangle topology is reversed; line and point sub-meshes have no winding.
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
            int[] tris = mesh.GetTriangles(s);
            // Swapping the first and third index reverses the winding, for example 0,1,2 becomes
            // 2,1,0. A trailing partial triangle is left as it is.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int tmp = tris[i];
                tris[i] = tris[i + 2];
                tris[i + 2] = tmp;
            }
            // The false argument skips bounds recalculation, since reordering indices does not
            // change bounds.
            mesh.SetTriangles(tris, s, false);
        }

        Vector3[] normals = mesh.normals;
        if (normals != null && normals.Length != 0)
        {
            for (int i = 0; i < normals.Length; i++) normals[i] = -normals[i];
            mesh.normals = normals;
        }
        else
        {
            // Normals recalculated here already follow the new winding, so they must not be
            // negated.
            mesh.RecalculateNormals();
        }

        Vector4[] tangents = mesh.tangents;
        if (tangents != null && tangents.Length != 0)
        {
            for (int i = 0; i < tangents.Length; i++)
            {
                Vector4 t = tangents[i];
                // w holds the bitangent handedness, so it keeps its sign while the direction is
                // negated.
                tangents[i] = new Vector4(-t.x, -t.y, -t.z, t.w);
            }
            mesh.tangents = tangents;
        }
        return true;
    }

    /// <summary>
    /// Re-assigns the mesh of every collider that uses a flipped mesh so the
    /// physics copy is rebuilt.
    /// </summary>
    public void RefreshColliders(GameObject model, HashSet<Mesh> flipped)
    {
        if (model == null || flipped == null) return;

        foreach (MeshCollider col in model.GetComponentsInChildren<MeshCollider>(true))
        {
            if (col == null) continue;
            Mesh mesh = col.sharedMesh;
            if (mesh == null || !flipped.Contains(mesh)) continue;
            // Clearing and then reassigning forces the physics mesh to be rebuilt from the flipped
            // data; assigning the same mesh again alone might not.
            col.sharedMesh = null;
            col.sharedMesh = mesh;
        }
    }

    private GameObject CurrentModel()
    {
        // The importer set directly on this component is checked before the one reached through
        // AppManager.
        if (modelImporter != null && modelImporter.currentModel != null)
            return modelImporter.currentModel;
        if (appManager != null && appManager.modelImporter != null)
            return appManager.modelImporter.currentModel;
        return null;
    }
}
