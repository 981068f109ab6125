/*
 * Recomputes normals for each distinct mesh under the importer's current model. Every triangle
 * submesh gives face normals, and faces are pooled by exact vertex position. Each vertex then sums
 * the pooled faces whose direction lies within the angle of its own faces. The dictionary keeps a
 * mesh's normals from before its first smoothing; Revert writes them back and drops the entry.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Smooths the current model's vertex normals across faces that meet at less than
/// smoothingAngle, keeping the edges sharper than that hard. Vertices are matched by position, so
/// seams split for UVs smooth as one. The vertex count never changes, so painting stays in place.
/// The first smoothing of a mesh keeps its imported normals for Revert.
/// </summary>
public class MeshNormalSmoother : MonoBehaviour
{
    [Tooltip("The importer whose current model is smoothed.")]
    public ModelImporter modelImporter;

    [Tooltip("Faces meeting at less than this angle (degrees) are smoothed together.")]
    [Range(0f, 180f)]
    public float smoothingAngle = 60f;

    [Tooltip("Weight each face's normal by its area, so small slivers pull less.")]
    public bool areaWeighted = true;

    /// <summary>
    /// Keyed by shared mesh. An entry lives from the first smoothing until Revert, so the next
    /// smoothing after a Revert records the normals again.
    /// </summary>
    private readonly Dictionary<Mesh, Vector3[]> originals = new Dictionary<Mesh, Vector3[]>();

    public void SmoothCurrentModel()
    {
        int count = 0;
        foreach (Mesh mesh in CurrentMeshes())
        {
            if (!mesh.isReadable) continue;
            // Only the first smoothing is stored, so smoothing again at other angles still reverts
            // to the imported normals.
            if (!originals.ContainsKey(mesh)) originals[mesh] = mesh.normals;
            Smooth(mesh, smoothingAngle, areaWeighted);
            count++;
        }
        Debug.Log("[MeshNormalSmoother] Smoothed " + count + " mesh(es) at " + smoothingAngle.ToString("0") + " degrees.");
    }

    public void RevertCurrentModel()
    {
        int count = 0;
        foreach (Mesh mesh in CurrentMeshes())
        {
            Vector3[] normals;
            if (!originals.TryGetValue(mesh, out normals)) continue;
            // If the stored normals are missing or the vertex count has changed since, Unity's own
            // normal calculation is used instead.
            if (normals != null && normals.Length == mesh.vertexCount) mesh.normals = normals;
            else mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            originals.Remove(mesh);
            count++;
        }
        Debug.Log("[MeshNormalSmoother] Reverted " + count + " mesh(es) to their imported normals.");
    }

    private List<Mesh> CurrentMeshes()
    {
        var meshes = new List<Mesh>();
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null) return meshes;
        foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true))
            if (f.sharedMesh != null && !meshes.Contains(f.sharedMesh)) meshes.Add(f.sharedMesh);
        foreach (SkinnedMeshRenderer s in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (s.sharedMesh != null && !meshes.Contains(s.sharedMesh)) meshes.Add(s.sharedMesh);
        return meshes;
    }

    private static void Smooth(Mesh mesh, float angle, bool weighted)
    {
        Vector3[] v = mesh.vertices;
        var faceNormals = new List<Vector3>();
        var faceUnit = new List<Vector3>();
        var vertexFaces = new List<int>[v.Length];
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            // Non-triangle submeshes add no faces; vertices that belong only to them keep their
            // normals.
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
            int[] tris = mesh.GetTriangles(s);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 cross = Vector3.Cross(v[tris[i + 1]] - v[tris[i]], v[tris[i + 2]] - v[tris[i]]);
                int face = faceNormals.Count;
                faceUnit.Add(cross.normalized);
                // The raw cross product's length is twice the triangle's area, so summing it
                // weights faces by area. The unit normals are used for the angle tests.
                faceNormals.Add(weighted ? cross : cross.normalized);
                for (int k = 0; k < 3; k++)
                {
                    int vi = tris[i + k];
                    if (vertexFaces[vi] == null) vertexFaces[vi] = new List<int>();
                    vertexFaces[vi].Add(face);
                }
            }
        }

        // Faces around each position, gathered over every vertex that sits there.
        var facesAt = new Dictionary<Vector3, List<int>>();
        for (int i = 0; i < v.Length; i++)
        {
            if (vertexFaces[i] == null) continue;
            List<int> list;
            // Dictionary lookup compares positions exactly, so vertices that differ by any
            // rounding error are not pooled.
            if (!facesAt.TryGetValue(v[i], out list)) facesAt[v[i]] = list = new List<int>();
            foreach (int f in vertexFaces[i]) if (!list.Contains(f)) list.Add(f);
        }

        // At 60 degrees cosLimit is 0.5. A face 70 degrees off the vertex's own direction has a
        // dot of about 0.34, so it is left out and that edge stays hard.
        float cosLimit = Mathf.Cos(angle * Mathf.Deg2Rad);
        Vector3[] normals = mesh.normals;
        if (normals == null || normals.Length != v.Length) normals = new Vector3[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            if (vertexFaces[i] == null) continue;
            // Own direction comes only from the faces using this very vertex, so split copies on
            // either side of a hard edge each keep their own side.
            Vector3 own = Vector3.zero;
            foreach (int f in vertexFaces[i]) own += faceUnit[f];
            own = own.normalized;
            Vector3 sum = Vector3.zero;
            foreach (int f in facesAt[v[i]])
                if (Vector3.Dot(faceUnit[f], own) >= cosLimit - 1e-5f) sum += faceNormals[f];
            // If the sum is zero (for example, degenerate faces only), the vertex takes its own
            // direction; if that is zero too, the old normal stays.
            if (sum.sqrMagnitude > 1e-20f) normals[i] = sum.normalized;
            else if (own.sqrMagnitude > 0f) normals[i] = own;
        }
        mesh.normals = normals;
        // Tangents are derived from the normals, so they are rebuilt after the normals change.
        mesh.RecalculateTangents();
    }
}
