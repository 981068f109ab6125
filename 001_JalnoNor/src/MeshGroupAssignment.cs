using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Assigns submeshes to named groups: each submesh is in at most one group, one group is active
/// (where added meshes go), and every change raises OnChanged.
/// </summary>
public class MeshGroupAssignment : MonoBehaviour
{
    public List<MeshGroupData> groups = new List<MeshGroupData>();
    [Tooltip("Id of the group new members go to; -1 = none.")]
    public int activeGroupId = -1;

    public event Action OnChanged;

    private int nextId = 1;

    private static readonly Color[] Palette =
    {
        new Color(0.95f, 0.45f, 0.35f), new Color(0.35f, 0.7f, 0.95f), new Color(0.5f, 0.85f, 0.4f),
        new Color(0.95f, 0.8f, 0.3f), new Color(0.75f, 0.5f, 0.95f), new Color(0.3f, 0.85f, 0.8f)
    };

    /// <summary>Creates a group, makes it active and returns it.</summary>
    public MeshGroupData NewGroup(string name = null)
    {
        int id = nextId++;
        MeshGroupData g = new MeshGroupData
        {
            id = id,
            name = string.IsNullOrEmpty(name) ? "Group " + id : name,
            color = Palette[(id - 1) % Palette.Length]
        };
        groups.Add(g);
        activeGroupId = id;
        Changed();
        return g;
    }

    public MeshGroupData GetGroup(int id)
    {
        for (int i = 0; i < groups.Count; i++) if (groups[i].id == id) return groups[i];
        return null;
    }

    public MeshGroupData GetActiveGroup() { return GetGroup(activeGroupId); }

    public void SetActiveGroup(int id)
    {
        if (GetGroup(id) == null || id == activeGroupId) return;
        activeGroupId = id;
        Changed();
    }

    /// <summary>The group holding member, or null.</summary>
    public MeshGroupData GroupOf(int member)
    {
        for (int i = 0; i < groups.Count; i++) if (groups[i].members.Contains(member)) return groups[i];
        return null;
    }

    /// <summary>Moves member into group id (out of any other group). False when the group does not exist.</summary>
    public bool AssignMember(int member, int groupId)
    {
        MeshGroupData g = GetGroup(groupId);
        if (g == null) return false;
        if (!g.members.Contains(member))
        {
            Detach(member);
            g.members.Add(member);
        }
        Changed();
        return true;
    }

    /// <summary>Adds members to the active group (moving them out of others); returns how many were added.</summary>
    public int AddMembers(List<int> members)
    {
        MeshGroupData g = GetActiveGroup();
        if (g == null || members == null) return 0;
        int added = 0;
        foreach (int m in members)
        {
            if (g.members.Contains(m)) continue;
            Detach(m);
            g.members.Add(m);
            added++;
        }
        if (added > 0) Changed();
        return added;
    }

    /// <summary>Adds member to the active group or removes it from there; false when no group is active.</summary>
    public bool ToggleMembership(int member)
    {
        MeshGroupData g = GetActiveGroup();
        if (g == null) return false;
        if (g.members.Contains(member)) g.members.Remove(member);
        else { Detach(member); g.members.Add(member); }
        Changed();
        return true;
    }

    public void RemoveMember(int member)
    {
        if (Detach(member)) Changed();
    }

    /// <summary>Deletes the group; its members go back to no group.</summary>
    public bool DissolveGroup(int id)
    {
        MeshGroupData g = GetGroup(id);
        if (g == null) return false;
        groups.Remove(g);
        if (activeGroupId == id) activeGroupId = groups.Count > 0 ? groups[groups.Count - 1].id : -1;
        Changed();
        return true;
    }

    public bool RenameGroup(int id, string name)
    {
        MeshGroupData g = GetGroup(id);
        if (g == null || string.IsNullOrEmpty(name)) return false;
        g.name = name;
        Changed();
        return true;
    }

    public bool SetRebuildUVs(int id, bool on)
    {
        MeshGroupData g = GetGroup(id);
        if (g == null) return false;
        g.rebuildUVs = on;
        Changed();
        return true;
    }

    /// <summary>Drops members whose index is not below submeshCount (after a model with fewer submeshes loads).</summary>
    public void PruneInvalidMembers(int submeshCount)
    {
        int removed = 0;
        foreach (MeshGroupData g in groups) removed += g.members.RemoveAll(m => m < 0 || m >= submeshCount);
        if (removed > 0) Changed();
    }

    public void ClearAll()
    {
        groups.Clear();
        activeGroupId = -1;
        nextId = 1;
        Changed();
    }

    private bool Detach(int member)
    {
        bool any = false;
        foreach (MeshGroupData g in groups) any |= g.members.Remove(member);
        return any;
    }

    private void Changed() { OnChanged?.Invoke(); }
}
