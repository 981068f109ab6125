using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One renderer's flagged triangles, kept per issue kind and per submesh as flat index lists
/// (three indices a triangle), the form LayerManager.FillComponentSolid takes.
/// </summary>
public class PaintIssueTarget
{
    public Renderer renderer;
    public Mesh mesh;
    public int submeshCount;
    readonly List<int>[][] byKind;   // [kind][submesh]

    public PaintIssueTarget(Renderer rend, Mesh m, int subCount)
    {
        renderer = rend;
        mesh = m;
        submeshCount = Mathf.Max(1, subCount);
        byKind = new List<int>[PaintIssueColors.Count][];
        for (int k = 0; k < byKind.Length; k++)
        {
            byKind[k] = new List<int>[submeshCount];
            for (int s = 0; s < submeshCount; s++) byKind[k][s] = new List<int>();
        }
    }

    /// <summary>Out-of-range kinds or submeshes are dropped, not thrown.</summary>
    public void AddTriangle(PaintIssueKind kind, int submesh, int i0, int i1, int i2)
    {
        int k = (int)kind;
        if (k < 0 || k >= byKind.Length || submesh < 0 || submesh >= submeshCount) return;
        List<int> list = byKind[k][submesh];
        list.Add(i0); list.Add(i1); list.Add(i2);
    }

    /// <summary>The kind's triangle lists, one per submesh.</summary>
    public List<int>[] TrianglesFor(PaintIssueKind kind) => byKind[(int)kind];

    public int TriangleCount(PaintIssueKind kind)
    {
        int k = (int)kind;
        if (k < 0 || k >= byKind.Length) return 0;
        int n = 0;
        for (int s = 0; s < submeshCount; s++) n += byKind[k][s].Count / 3;
        return n;
    }

    /// <summary>True when any kind holds a triangle.</summary>
    public bool Any()
    {
        for (int k = 0; k < byKind.Length; k++)
            if (TriangleCount((PaintIssueKind)k) > 0) return true;
        return false;
    }
}
