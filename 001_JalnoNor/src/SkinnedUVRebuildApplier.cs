using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Puts a UV rebuild onto a rigged model in place, keeping its skeleton: for every skinned
/// renderer whose mesh was rebuilt, the rebuilt submeshes (each carrying its remapped skin) are
/// joined into one new mesh in the source's submesh order and swapped in as the renderer's mesh.
/// </summary>
public class SkinnedUVRebuildApplier : MonoBehaviour
{
    /// <summary>One line on what the last Apply did or why it did nothing.</summary>
    public string lastReport = "";

    /// <summary>True when the model is rigged (a skinned renderer with bones), so it must not take the OBJ path.</summary>
    public bool ShouldApplyInPlace(GameObject model)
    {
        if (model == null) return false;
        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (smr != null && smr.sharedMesh != null && smr.bones != null && smr.bones.Length > 0) return true;
        return false;
    }

    /// <summary>
    /// Applies the results to the model's skinned renderers and returns how many renderers changed.
    /// <paramref name="claimed"/> lists the result meshes now owned by the model (the caller must not destroy them).
    /// </summary>
    public int Apply(GameObject model, List<UVUnwrapSubmeshResult> results, out List<Mesh> claimed)
    {
        claimed = new List<Mesh>();
        lastReport = "";
        if (model == null || results == null || results.Count == 0)
        {
            lastReport = "Nothing to apply.";
            return 0;
        }

        int applied = 0, skipped = 0;
        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh source = smr != null ? smr.sharedMesh : null;
            if (source == null) continue;
            List<UVUnwrapSubmeshResult> mine = new List<UVUnwrapSubmeshResult>();
            foreach (UVUnwrapSubmeshResult r in results)
                if (r != null && r.sourceMesh == source && r.newMesh != null) mine.Add(r);
            if (mine.Count == 0) continue;
            mine.Sort((a, b) => a.sourceSubmeshIndex.CompareTo(b.sourceSubmeshIndex));

            bool skinned = true;
            foreach (UVUnwrapSubmeshResult r in mine) skinned &= r.skin != null && r.skin.IsValid();
            if (!skinned)
            {
                skipped++;
                continue;
            }

            Mesh mesh;
            if (mine.Count == 1)
            {
                mesh = mine[0].newMesh;
                claimed.Add(mesh);
            }
            else
            {
                mesh = Join(mine, source.name + "_uv");
            }
            smr.sharedMesh = mesh;
            MeshCollider col = smr.GetComponent<MeshCollider>();
            if (col != null)
            {
                col.sharedMesh = null;
                col.sharedMesh = mesh;
            }
            applied++;
        }

        lastReport = applied > 0
            ? "Rebuilt " + applied + " skinned mesh(es) in place" + (skipped > 0 ? ", " + skipped + " skipped (skin unreadable)." : ".")
            : "No skinned mesh of the model matched the rebuild" + (skipped > 0 ? " (" + skipped + " had an unreadable skin)." : ".");
        return applied;
    }

    /// <summary>One mesh with a submesh per result, vertices, normals, UVs, weights laid end to end.</summary>
    private static Mesh Join(List<UVUnwrapSubmeshResult> parts, string name)
    {
        List<Vector3> v = new List<Vector3>();
        List<Vector3> n = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<BoneWeight> w = new List<BoneWeight>();
        List<int[]> subs = new List<int[]>();
        bool allNormals = true;
        foreach (UVUnwrapSubmeshResult r in parts)
        {
            int offset = v.Count;
            Mesh m = r.newMesh;
            Vector3[] mv = m.vertices;
            Vector3[] mn = m.normals;
            allNormals &= mn != null && mn.Length == mv.Length;
            v.AddRange(mv);
            if (allNormals) n.AddRange(mn);
            uv.AddRange(m.uv);
            w.AddRange(r.skin.boneWeights);
            int[] tris = m.GetTriangles(0);
            for (int i = 0; i < tris.Length; i++) tris[i] += offset;
            subs.Add(tris);
        }
        Mesh mesh = new Mesh();
        mesh.name = name;
        if (v.Count > 65534) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(v);
        if (allNormals) mesh.SetNormals(n);
        mesh.SetUVs(0, uv);
        mesh.subMeshCount = subs.Count;
        for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s);
        mesh.boneWeights = w.ToArray();
        mesh.bindposes = parts[0].skin.bindposes;
        if (!allNormals) mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
