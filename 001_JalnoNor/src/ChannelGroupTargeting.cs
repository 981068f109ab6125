/*
 * Keeps a material channel's active layer in step with the active Albedo layer's link group before
 * a commit. TargetChannel turns the Albedo paint manager into its position in the engine's active
 * list and finds or creates the group of the active Albedo layer. It then activates the channel
 * layer already registered to that group, or adds one and registers it. LayerGroups holds the
 * groups and their members, and members are matched by layer object rather than index, so a member
 * is still found after its stack is reordered. Every entry point returns early with a neutral
 * result when a reference is unset.
 */
using JalnoNor.PBR;
using XDPaint;

/// <summary>
/// Commit-time targeting for the linked paint-group system.
/// </summary>
public class ChannelGroupTargeting : UnityEngine.MonoBehaviour
{
    public bool enableTargeting = true;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;
    public LayerGroups layerGroups;

    /// <summary>
    /// Reset to false at the start of every TargetChannel call and set only when that call had to
    /// add a new member layer, so it must be read right after the call.
    /// </summary>
    public bool lastCreatedMember;

    public bool IsWired()
    {
        return paintEngine != null && layerManager != null &&
               channelLayers != null && layerGroups != null;
    }

    /// <summary>
    /// The result is the positional number that ChannelLayerManager and LayerGroups are called with
    /// for this submesh; it is -1 when the engine or list is unset or the manager is not listed.
    /// </summary>
    public int PositionalOf(PaintManager albedoPm)
    {
        if (paintEngine == null || albedoPm == null) return -1;
        if (paintEngine.activePaintManagers == null) return -1;
        return paintEngine.activePaintManagers.IndexOf(albedoPm);
    }

    /// <summary>
    /// Looks up the group by the active Albedo index; with createIfMissing it allocates a fresh id
    /// and registers the layer's handle under it, so the next lookup finds it. Returns -1 when
    /// nothing is active, no handle exists or creation is off.
    /// </summary>
    public int GroupForActiveAlbedoLayer(bool createIfMissing)
    {
        if (!IsWired()) return -1;
        int albedoIdx = layerManager.GetActiveLayerIndex();
        if (albedoIdx < 0) return -1;

        int group = layerGroups.GroupOfAlbedoIndex(albedoIdx);
        if (group >= 0) return group;
        if (!createIfMissing) return -1;

        object handle = layerManager.GetLayerHandle(albedoIdx);
        if (handle == null) return -1;
        group = layerGroups.NewGroupId();
        layerGroups.RegisterAlbedoMember(handle, group);
        return group;
    }

    /// <summary>Target the active stack layer to the selection's currently active channel group.</summary>
    public bool TargetChannel(PaintManager albedoPm, PaintChannel ch)
    {
        lastCreatedMember = false;
        // Every exit returns true, so targeting only chooses which layer is active and never stops
        // the commit.
        if (!enableTargeting) return true;
        if (!IsWired()) return true;
        // Albedo defines the group itself, so there is nothing to target on its own stack.
        if (ch == PaintChannel.Albedo) return true;

        int positional = PositionalOf(albedoPm);
        if (positional < 0) return true;
        if (!channelLayers.HasStack(positional, ch)) return true;

        int group = GroupForActiveAlbedoLayer(true);
        if (group < 0) return true;

        int idx = MemberIndex(positional, ch, group);
        if (idx >= 0) { channelLayers.SetActiveLayer(positional, ch, idx); return true; }

        // No member yet: CreateMember adds a layer and returns the index AddLayer reports as
        // active, so no SetActiveLayer call follows.
        idx = CreateMember(positional, ch, group);
        if (idx < 0) return true;
        lastCreatedMember = true;
        return true;
    }

    public int MemberIndex(int positional, PaintChannel ch, int groupId)
    {
        if (!IsWired() || groupId < 0) return -1;
        System.Collections.Generic.List<LayerGroups.ChannelMember> members = layerGroups.channelMembers;
        System.Collections.Generic.List<int> memberGroups = layerGroups.channelMemberGroups;
        // Members and their group ids are parallel lists; bounding the loop by both counts keeps a
        // length mismatch from indexing past either list.
        for (int m = 0; m < members.Count && m < memberGroups.Count; m++)
        {
            if (memberGroups[m] != groupId) continue;
            LayerGroups.ChannelMember mem = members[m];
            if (mem.submesh != positional || mem.channel != ch) continue;
            // A handle whose layer has been removed from the stack yields -1, and the scan moves
            // on to the next member.
            int stackIdx = channelLayers.IndexOfLayer(positional, ch, mem.handle);
            if (stackIdx >= 0) return stackIdx;
        }
        return -1;
    }

    public int CreateMember(int positional, PaintChannel ch, int groupId)
    {
        if (!IsWired() || groupId < 0) return -1;

        int stackCount = channelLayers.GetLayerCount(positional, ch);
        if (stackCount <= 0) return -1;
        // The stack's last layer is made active before adding, so the add happens with the top of
        // the stack selected rather than whatever the user had picked.
        channelLayers.SetActiveLayer(positional, ch, stackCount - 1);

        int idx = channelLayers.AddLayer(positional, ch);
        if (idx < 0) return -1;

        int albedoIdx = layerGroups.AlbedoIndexInGroup(groupId);
        // The new layer takes the linked Albedo layer's name; if that is empty it keeps AddLayer's
        // default, e.g. "Roughness 3" for a Rough stack that held 3 layers.
        string name = albedoIdx >= 0 ? layerManager.GetLayerName(albedoIdx) : "";
        if (!string.IsNullOrEmpty(name)) channelLayers.RenameLayer(positional, ch, idx, name);

        object handle = channelLayers.GetLayerHandle(positional, ch, idx);
        // The registered handle is the layer object itself, which MemberIndex later finds again
        // through IndexOfLayer.
        if (handle != null) layerGroups.RegisterChannelMember(positional, ch, handle, groupId);

        return idx;
    }
}
