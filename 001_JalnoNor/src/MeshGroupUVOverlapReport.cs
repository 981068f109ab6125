using System.Collections.Generic;

/// <summary>Result of checking whether a group's meshes can share one UV map: the UV faces of different members that overlap.</summary>
public class MeshGroupUVOverlapReport
{
    /// <summary>Overlapping face pairs between different members.</summary>
    public int overlappingPairs;
    /// <summary>Member pairs (submesh indices) whose UVs overlap, each listed once.</summary>
    public List<KeyValuePair<int, int>> memberPairs = new List<KeyValuePair<int, int>>();
    /// <summary>Members that could not be read (no mesh or no UVs).</summary>
    public List<int> unreadable = new List<int>();

    /// <summary>True when every member was read and no two members' UV faces overlap.</summary>
    public bool CanMergeLosslessly => overlappingPairs == 0 && unreadable.Count == 0;

    public string Summary()
    {
        if (CanMergeLosslessly) return "UVs do not overlap; the meshes can share one map.";
        if (overlappingPairs == 0) return unreadable.Count + " mesh(es) have no readable UVs.";
        string pairs = "";
        for (int i = 0; i < memberPairs.Count && i < 3; i++)
            pairs += (i > 0 ? ", " : "") + "#" + memberPairs[i].Key + " & #" + memberPairs[i].Value;
        if (memberPairs.Count > 3) pairs += ", ...";
        return overlappingPairs + " overlapping UV face pair(s) between meshes (" + pairs + ").";
    }
}
