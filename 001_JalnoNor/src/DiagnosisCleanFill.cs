using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The clean base of the diagnosis views: the colour of parts with no finding, and the triangles of a mesh
/// that no finding set covers, so they can be filled clean without painting over the marked ones.
/// </summary>
public static class DiagnosisCleanFill
{
    /// <summary>Colour of the parts with no finding.</summary>
    public static Color CleanColor => Color.white;

    /// <summary>
    /// Per sub-mesh, the triangles (index triples, as Mesh.GetTriangles) of <paramref name="mesh"/> that
    /// appear in none of <paramref name="sets"/> (each a per-sub-mesh array of index triples). Null without a mesh.
    /// </summary>
    public static List<int>[] Complement(Mesh mesh, int subMeshCount, List<List<int>[]> sets)
    {
        if (mesh == null || subMeshCount <= 0) return null;
        List<int>[] rest = new List<int>[subMeshCount];
        HashSet<(int, int, int)> taken = new HashSet<(int, int, int)>();
        for (int s = 0; s < subMeshCount; s++)
        {
            taken.Clear();
            if (sets != null)
            {
                foreach (List<int>[] set in sets)
                {
                    if (set == null || s >= set.Length || set[s] == null) continue;
                    List<int> tris = set[s];
                    for (int i = 0; i + 2 < tris.Count; i += 3) taken.Add((tris[i], tris[i + 1], tris[i + 2]));
                }
            }
            int[] all = s < mesh.subMeshCount ? mesh.GetTriangles(s) : new int[0];
            List<int> list = new List<int>(all.Length);
            for (int i = 0; i + 2 < all.Length; i += 3)
            {
                if (taken.Contains((all[i], all[i + 1], all[i + 2]))) continue;
                list.Add(all[i]);
                list.Add(all[i + 1]);
                list.Add(all[i + 2]);
            }
            rest[s] = list;
        }
        return rest;
    }
}
