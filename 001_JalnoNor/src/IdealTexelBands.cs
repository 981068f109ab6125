using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One renderer's measured triangles sorted into the Ideal Texels bands: for each band, a
/// triangle index list per submesh, ready for LayerManager.FillComponentSolid.
/// </summary>
public class IdealTexelBands
{
    public readonly Renderer renderer;
    public readonly Mesh mesh;
    private readonly List<int>[][] tris;

    public IdealTexelBands(Renderer renderer, Mesh mesh, int subMeshCount)
    {
        this.renderer = renderer;
        this.mesh = mesh;
        tris = new List<int>[IdealTexelRamp.BandCount][];
        for (int b = 0; b < tris.Length; b++)
        {
            tris[b] = new List<int>[Mathf.Max(0, subMeshCount)];
            for (int s = 0; s < tris[b].Length; s++) tris[b][s] = new List<int>();
        }
    }

    public void AddTriangle(int band, int submesh, int i0, int i1, int i2)
    {
        if (band < 0 || band >= tris.Length || submesh < 0 || submesh >= tris[band].Length) return;
        List<int> l = tris[band][submesh];
        l.Add(i0);
        l.Add(i1);
        l.Add(i2);
    }

    /// <summary>Per-submesh vertex index triples of the band (empty lists outside 0..10).</summary>
    public List<int>[] TrianglesFor(int band)
    {
        if (band < 0 || band >= tris.Length) return new List<int>[0];
        return tris[band];
    }

    public int TriangleCount(int band)
    {
        if (band < 0 || band >= tris.Length) return 0;
        int n = 0;
        for (int s = 0; s < tris[band].Length; s++) n += tris[band][s].Count / 3;
        return n;
    }
}
