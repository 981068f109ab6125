using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Makes sure every mesh a model carries has usable normals.
///
/// A mesh whose normal stream is missing, the wrong length, or mostly zero gets
/// its normals (and optionally tangents) recalculated from its vertices and
/// triangles, and its bounds refreshed.
/// </summary>
public class MeshNormalFixer : MonoBehaviour
{
    /// Global switch.
    public bool fixEnabled = true;

    /// A mesh is rebuilt when at least this fraction of its SAMPLED vertices have
    /// a zero normal.
    public float zeroNormalFraction = 0.5f;

    /// Cap on vertices sampled to test the stream (whole mesh when smaller).
    public int maxSamples = 1024;

    public bool recalcTangents = true;

    public bool logChanges = true;

    /// <summary>
    /// Inspect every mesh under <paramref name="model"/> and rebuild the normals of
    /// any that are bad. Idempotent.
    /// </summary>
    public void ProcessModel(GameObject model)
    {
        if (!fixEnabled || model == null) return;

        // Don't double-fix a mesh a renderer shares.
        HashSet<Mesh> done = new HashSet<Mesh>();
        int rebuilt = 0;

        MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i] == null) continue;
            if (EnsureNormals(filters[i].sharedMesh, done)) rebuilt++;
        }

        SkinnedMeshRenderer[] smrs = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < smrs.Length; i++)
        {
            if (smrs[i] == null) continue;
            if (EnsureNormals(smrs[i].sharedMesh, done)) rebuilt++;
        }

        if (logChanges && rebuilt > 0)
            Debug.Log("[MeshNormalFixer] rebuilt normals on " + rebuilt + " mesh(es).");
    }

    /// <summary>
    /// Rebuild this mesh's normals in place if the stream is bad. The mesh must be
    /// readable. <paramref name="done"/> avoids rebuilding a shared mesh twice.
    /// Returns true when the mesh was rebuilt.
    /// </summary>
    public bool EnsureNormals(Mesh mesh, HashSet<Mesh> done)
    {
        // Add returns false for a mesh already in the set, so that mesh is skipped and not counted
        // again.
        if (mesh == null || (done != null && !done.Add(mesh))) return false;
        if (!NeedsNormals(mesh)) return false;

        // Reading normals on an unreadable mesh yields an empty array, so this case reaches here
        // as bad and is only warned about.
        if (!mesh.isReadable)
        {
            Debug.LogWarning("[MeshNormalFixer] '" + mesh.name + "' has bad normals but is NOT readable; cannot rebuild (import with Read/Write enabled).");
            return false;
        }

        mesh.RecalculateNormals();
        // Tangents come after normals because they are derived from them.
        if (recalcTangents) mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        if (logChanges)
            Debug.Log("[MeshNormalFixer] rebuilt normals on '" + mesh.name + "' (" + mesh.vertexCount + " verts).");
        return true;
    }

    /// <summary>
    /// True when the mesh's normal stream is missing, does not match the vertex
    /// count, or is (mostly) zero over a sample of its vertices.
    /// </summary>
    public bool NeedsNormals(Mesh mesh)
    {
        if (mesh == null) return false;

        Vector3[] normals = mesh.normals;
        // An empty normal array counts as missing.
        if (normals == null || normals.Length == 0) return true;
        if (normals.Length != mesh.vertexCount) return true;

        int step = 1;
        if (maxSamples > 0 && normals.Length > maxSamples)
            step = Mathf.Max(1, normals.Length / maxSamples);

        int sampled = 0;
        int zero = 0;
        for (int i = 0; i < normals.Length; i += step)
        {
            sampled++;
            // Normals shorter than 0.1 in length count as zero.
            if (normals[i].sqrMagnitude < 0.01f) zero++;
        }

        if (sampled == 0) return false;
        // The fraction is clamped, so a setting of 0 rebuilds every mesh and anything above 1 acts
        // as 1.
        return (float)zero / sampled >= Mathf.Clamp01(zeroNormalFraction);
    }
}
