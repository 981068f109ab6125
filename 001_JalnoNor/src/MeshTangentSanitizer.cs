using UnityEngine;

/// <summary>
/// Finds and mends damaged vertex tangents: not-a-number, zero length, a handedness other than
/// +1 or -1, or lying along the normal. Such tangents shade black or streaked under a normal-mapped
/// material. A mended tangent is the old one made perpendicular to the normal, or any
/// perpendicular direction when nothing of it is left.
/// </summary>
public static class MeshTangentSanitizer
{
    /// <summary>Rebuilds the mesh's tangents from its UVs and normals, then mends the bad ones.</summary>
    public static void RecalculateAndSanitize(Mesh mesh)
    {
        if (mesh == null) return;
        mesh.RecalculateTangents();
        Sanitize(mesh);
    }

    /// <summary>How many of the mesh's tangents are damaged (0 when it has none).</summary>
    public static int CountBadTangents(Mesh mesh)
    {
        if (mesh == null) return 0;
        Vector4[] tangents = mesh.tangents;
        Vector3[] normals = mesh.normals;
        int bad = 0;
        for (int i = 0; i < tangents.Length; i++)
            if (IsBad(tangents[i], i < normals.Length ? normals[i] : Vector3.zero)) bad++;
        return bad;
    }

    /// <summary>Mends the damaged tangents in place; returns how many were mended.</summary>
    public static int Sanitize(Mesh mesh)
    {
        if (mesh == null) return 0;
        Vector4[] tangents = mesh.tangents;
        if (tangents == null || tangents.Length == 0) return 0;
        Vector3[] normals = mesh.normals;
        int mended = 0;
        for (int i = 0; i < tangents.Length; i++)
        {
            Vector3 n = i < normals.Length ? normals[i] : Vector3.zero;
            if (!IsBad(tangents[i], n)) continue;
            tangents[i] = Mend(tangents[i], n);
            mended++;
        }
        if (mended > 0) mesh.tangents = tangents;
        return mended;
    }

    private static bool IsBad(Vector4 t, Vector3 n)
    {
        if (!Finite(t.x) || !Finite(t.y) || !Finite(t.z) || !Finite(t.w)) return true;
        if (Mathf.Abs(Mathf.Abs(t.w) - 1f) > 0.01f) return true;
        var dir = new Vector3(t.x, t.y, t.z);
        float length = dir.magnitude;
        if (length < 1e-6f) return true;
        float nLength = n.magnitude;
        return nLength > 1e-6f && Mathf.Abs(Vector3.Dot(dir / length, n / nLength)) > 0.999f;
    }

    private static Vector4 Mend(Vector4 t, Vector3 n)
    {
        float w = Finite(t.w) && t.w < 0f ? -1f : 1f;
        n = Finite(n.x) && Finite(n.y) && Finite(n.z) && n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        Vector3 dir = Finite(t.x) && Finite(t.y) && Finite(t.z) ? new Vector3(t.x, t.y, t.z) : Vector3.zero;
        dir -= n * Vector3.Dot(n, dir);
        if (dir.sqrMagnitude < 1e-8f)
            dir = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right);
        dir.Normalize();
        return new Vector4(dir.x, dir.y, dir.z, w);
    }

    private static bool Finite(float v)
    {
        return !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
