using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One living low-poly surface: the high-poly triangles it owns (possibly several disconnected
/// patches) and the single outline of points it is drawn with, as a mesh on its own object.
/// </summary>
public class LowPolySurface : MonoBehaviour
{
    /// <summary>Owned high-poly triangles (global indices).</summary>
    public HashSet<int> members = new HashSet<int>();

    /// <summary>Outline points in the model's mesh space.</summary>
    public List<Vector3> ring = new List<Vector3>();

    public Vector3 normal = Vector3.up;
    public Vector3 centre;

    public int MemberCount => members.Count;
}
