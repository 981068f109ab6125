using System.Collections.Generic;
using UnityEngine;

/// <summary>A named group of submeshes (by positional submesh index) that is exported or rebuilt as one mesh.</summary>
public class MeshGroupData
{
    public int id;
    public string name;
    /// <summary>Submesh indices in the group, in the order they were added.</summary>
    public List<int> members = new List<int>();
    /// <summary>Combine onto a fresh shared UV map instead of keeping the meshes' own UVs.</summary>
    public bool rebuildUVs;
    /// <summary>Group colour for chips and the viewport highlight.</summary>
    public Color color = Color.white;

    public bool Contains(int member) { return members.Contains(member); }
}
