/*
 * Groups a mesh's triangles by paint-density band and submesh into flat index lists of three
 * indices per triangle. Every band-by-submesh list is allocated up front, so no slot is null.
 * AddTriangle silently drops a triangle whose band or submesh is out of range, while TrianglesFor
 * and TriangleCount index byBand directly and throw for a band outside [0, BandCount).
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Triangle index lists per paint-density band and submesh.
/// </summary>
public class PaintDensityBands
{
    public Renderer renderer;
    public Mesh mesh;
    public int submeshCount;
    public List<int>[][] byBand;   // [band][submesh]

    public PaintDensityBands(Renderer rend, Mesh m, int subCount)
    {
        renderer = rend;
        mesh = m;
        // A mesh reporting 0 submeshes still gets one list per band, and AddTriangle then accepts
        // only submesh 0.
        submeshCount = Mathf.Max(1, subCount);
        byBand = new List<int>[PaintDensityRamp.BandCount][];
        for (int b = 0; b < PaintDensityRamp.BandCount; b++)
        {
            byBand[b] = new List<int>[submeshCount];
            for (int s = 0; s < submeshCount; s++) byBand[b][s] = new List<int>();
        }
    }

    public void AddTriangle(int band, int submesh, int i0, int i1, int i2)
    {
        if (band < 0 || band >= PaintDensityRamp.BandCount) return;
        if (submesh < 0 || submesh >= submeshCount) return;
        var list = byBand[band][submesh];
        list.Add(i0); list.Add(i1); list.Add(i2);
    }

    public List<int>[] TrianglesFor(int band) => byBand[band];

    public int TriangleCount(int band)
    {
        int n = 0;
        var subs = byBand[band];
        for (int s = 0; s < subs.Length; s++)
            if (subs[s] != null) n += subs[s].Count / 3;
        return n;
    }

    public bool Any()
    {
        for (int b = 0; b < PaintDensityRamp.BandCount; b++)
            if (TriangleCount(b) > 0) return true;
        return false;
    }
}
