using System.Collections.Generic;
using System.Text;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// A recorded (and checkbox-mastered) adhesion between an albedo layer row and the same-named
/// channel layer on one submesh. Each member is its own independent full-size layer per
/// channel — there is no shared coverage texture to drift out of step — so a group's alpha
/// agreement is this adhesion record plus visibility/delete/move/opacity/rename symmetry.
/// </summary>
public class LayerGroups : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;

    /// <summary>
    /// Keyed by layer handle rather than row index, so a membership survives rows being reordered,
    /// inserted or removed above it.
    /// </summary>
    public Dictionary<object, int> albedoGroups = new Dictionary<object, int>();
    public struct ChannelMember { public int submesh; public PaintChannel channel; public object handle; }
    public List<ChannelMember> channelMembers = new List<ChannelMember>();
    /// <summary>
    /// Parallel to channelMembers: entry i is the group of channelMembers[i], so every add or
    /// removal must touch both lists at the same index.
    /// </summary>
    public List<int> channelMemberGroups = new List<int>();
    public int nextGroupId = 1;

    /// <summary>
    /// Post-increment hands out the current value: with nextGroupId at 1, the first group gets 1
    /// and the counter moves to 2.
    /// </summary>
    public int NewGroupId() { return nextGroupId++; }

    /// <summary>
    /// An instance created after a project loaded must allocate clear of the ids that project
    /// recorded. Called with every loaded group id, so the counter is always one past the
    /// highest id in use and a new group can never alias an adopted one.
    /// </summary>
    public void NoteLoadedGroupId(int id)
    {
        if (id >= nextGroupId) { nextGroupId = id + 1; }
    }

    public void RegisterAlbedoMember(object handle, int groupId)
    {
        // Negative ids mean "no group" throughout this class (every lookup returns -1 for none),
        // so they are never recorded.
        if (handle == null || groupId < 0) { return; }
        albedoGroups[handle] = groupId;
    }

    /// <summary>
    /// Register a channel member by its layer handle. Two members of one group on one submesh
    /// can sit on the same channel, so identity is the layer's handle rather than the
    /// (submesh, channel) pair; re-registering a known handle only moves it to the new group.
    /// </summary>
    public void RegisterChannelMember(int submesh, PaintChannel ch, object handle, int groupId)
    {
        if (handle == null || groupId < 0) { return; }
        // Linear scan by reference equality on the handle; a handle already present keeps its
        // original submesh and channel.
        for (int i = 0; i < channelMembers.Count; i++)
        {
            if (channelMembers[i].handle == handle)
            {
                channelMemberGroups[i] = groupId;
                return;
            }
        }
        channelMembers.Add(new ChannelMember { submesh = submesh, channel = ch, handle = handle });
        channelMemberGroups.Add(groupId);
    }

    public void ClearAll()
    {
        albedoGroups.Clear();
        channelMembers.Clear();
        channelMemberGroups.Clear();
    }

    /// <summary>
    /// Drop group members whose layers no longer exist — an Undo past an add, or any removal
    /// that bypassed the adhesion ops.
    /// </summary>
    public void PruneDead()
    {
        if (layerManager != null)
        {
            List<object> deadAlbedo = null;
            foreach (KeyValuePair<object, int> kv in albedoGroups)
            {
                // Dead keys are gathered first and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                if (layerManager.IndexOfLayer(kv.Key) < 0)
                {
                    if (deadAlbedo == null) { deadAlbedo = new List<object>(); }
                    deadAlbedo.Add(kv.Key);
                }
            }
            if (deadAlbedo != null)
            {
                for (int i = 0; i < deadAlbedo.Count; i++) { albedoGroups.Remove(deadAlbedo[i]); }
            }
        }
        if (channelLayers != null)
        {
            // Walks backwards so RemoveAt on the two parallel lists does not shift entries still
            // to be visited.
            for (int i = channelMembers.Count - 1; i >= 0; i--)
            {
                ChannelMember m = channelMembers[i];
                if (channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle) < 0)
                {
                    channelMembers.RemoveAt(i);
                    channelMemberGroups.RemoveAt(i);
                }
            }
        }
    }

    public int GroupOfAlbedoIndex(int layerIndex)
    {
        if (layerManager == null) { return -1; }
        object handle = layerManager.GetLayerHandle(layerIndex);
        if (handle == null) { return -1; }
        int group;
        return albedoGroups.TryGetValue(handle, out group) ? group : -1;
    }

    public int GroupOfChannelIndex(int submesh, PaintChannel ch, int layerIndex)
    {
        if (channelLayers == null) { return -1; }
        object handle = channelLayers.GetLayerHandle(submesh, ch, layerIndex);
        if (handle == null) { return -1; }
        for (int i = 0; i < channelMembers.Count; i++)
        {
            if (channelMembers[i].handle == handle) { return channelMemberGroups[i]; }
        }
        return -1;
    }

    /// <summary>Current albedo row index for a group, or -1 when it has no live albedo member.</summary>
    public int AlbedoIndexInGroup(int groupId)
    {
        if (layerManager == null || groupId < 0) { return -1; }
        foreach (KeyValuePair<object, int> kv in albedoGroups)
        {
            if (kv.Value != groupId) { continue; }
            int idx = layerManager.IndexOfLayer(kv.Key);
            // Returns the first live match in dictionary order; a group is expected to hold at
            // most one albedo member.
            if (idx >= 0) { return idx; }
        }
        return -1;
    }

    /// <summary>Live channel members of a group (dead handles skipped), each entry an independent layer.</summary>
    public List<ChannelMember> ChannelMembersOf(int groupId)
    {
        List<ChannelMember> result = new List<ChannelMember>();
        // Always returns a new list, so callers may iterate it while the underlying layers are
        // removed or moved.
        if (channelLayers == null || groupId < 0) { return result; }
        for (int i = 0; i < channelMembers.Count; i++)
        {
            if (channelMemberGroups[i] != groupId) { continue; }
            ChannelMember m = channelMembers[i];
            if (channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle) >= 0) { result.Add(m); }
        }
        return result;
    }

    /// <summary>Channel badge summary for a group's UI row, in ChannelLayerManager.AllChannels order.</summary>
    public string GroupChannelSummary(int groupId)
    {
        List<ChannelMember> members = ChannelMembersOf(groupId);
        StringBuilder sb = new StringBuilder();
        // Each channel appears at most once in the summary however many members share it, e.g. two
        // Rough members give "Rough" once.
        foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
        {
            bool hasIt = false;
            for (int i = 0; i < members.Count; i++)
            {
                if (members[i].channel == ch) { hasIt = true; break; }
            }
            if (!hasIt) { continue; }
            if (sb.Length > 0) { sb.Append(", "); }
            sb.Append(ChannelLayerManager.DisplayName(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Channel badge summary from the RECORDED membership, with no live filter. Unlike
    /// <see cref="GroupChannelSummary"/>, this does not resolve through
    /// ChannelLayerManager.IndexOfLayer, so it also covers members whose layers are not live yet.
    /// </summary>
    public string GroupChannelSummaryRecorded(int groupId)
    {
        if (groupId < 0) { return ""; }
        StringBuilder sb = new StringBuilder();
        foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
        {
            bool hasIt = false;
            for (int i = 0; i < channelMembers.Count; i++)
            {
                if (channelMemberGroups[i] == groupId && channelMembers[i].channel == ch)
                {
                    hasIt = true;
                    break;
                }
            }
            if (!hasIt) { continue; }
            if (sb.Length > 0) { sb.Append(", "); }
            sb.Append(ChannelLayerManager.DisplayName(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// How many channel-member ROWS a group has, counted from the RECORDED membership.
    /// </summary>
    public int RecordedChannelMemberCount(int groupId)
    {
        if (groupId < 0) { return 0; }
        int n = 0;
        for (int i = 0; i < channelMemberGroups.Count; i++)
        {
            if (channelMemberGroups[i] == groupId) { n++; }
        }
        return n;
    }

    // ---- Adhesion operations (checkbox, eyeball, trash/remove, arrows, opacity slider) --------

    public void SetGroupVisible(int groupId, bool visible)
    {
        int albedoIdx = AlbedoIndexInGroup(groupId);
        // Only toggles when the state differs, since the layer managers expose a toggle and not a
        // setter; toggling blindly would invert members that already match.
        if (albedoIdx >= 0 && layerManager != null && layerManager.IsLayerVisible(albedoIdx) != visible)
        {
            // The no-event variant keeps the albedo change from firing listeners partway through a
            // group update.
            layerManager.ToggleVisibilityNoEvent(albedoIdx);
        }
        List<ChannelMember> members = ChannelMembersOf(groupId);
        for (int i = 0; i < members.Count; i++)
        {
            ChannelMember m = members[i];
            // The index is resolved again for every call because earlier calls may have shifted
            // rows.
            int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
            if (idx >= 0 && channelLayers.IsLayerVisible(m.submesh, m.channel, idx) != visible)
            {
                channelLayers.ToggleVisibility(m.submesh, m.channel, idx);
            }
        }
    }

    /// <summary>
    /// A group's row reads visible when its albedo member is; adhesion keeps the channel
    /// members in the same state, so the one member stands for the group.
    /// </summary>
    public bool IsGroupVisible(int groupId)
    {
        int albedoIdx = AlbedoIndexInGroup(groupId);
        // A group with no live albedo member reads as hidden even if its channel members are
        // visible.
        return albedoIdx >= 0 && layerManager != null && layerManager.IsLayerVisible(albedoIdx);
    }

    public void SetGroupOpacity(int groupId, float value)
    {
        int albedoIdx = AlbedoIndexInGroup(groupId);
        if (albedoIdx >= 0 && layerManager != null)
        {
            layerManager.SetLayerOpacity(albedoIdx, value);
        }
        List<ChannelMember> members = ChannelMembersOf(groupId);
        for (int i = 0; i < members.Count; i++)
        {
            ChannelMember m = members[i];
            int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
            if (idx >= 0) { channelLayers.SetLayerOpacity(m.submesh, m.channel, idx, value); }
        }
    }

    // ---- Mid-grab opacity drag wrapper --------------------------------------------------------

    /// <summary>
    /// An opacity drag calls SetGroupOpacity many times. BeginGroupOpacityDrag/EndGroupOpacityDrag
    /// open one undo group covering the whole drag, enable grouping on every channel member's
    /// states controller, and hold PaintEngine's undo coalesce across it, so the gesture undoes
    /// as one step.
    /// </summary>
    public void BeginGroupOpacityDrag(int groupId)
    {
        if (paintEngine == null) { return; }
        // Closes any undo group still open before opening a new one, so the drag does not nest
        // inside or merge with an earlier group.
        paintEngine.EndUndoGroup(false);
        paintEngine.BeginUndoGroup(false);
        SetChannelMemberGrouping(groupId, true);
        paintEngine.BeginUndoCoalesce("groupOpacityDrag");
    }

    public void EndGroupOpacityDrag(int groupId)
    {
        if (paintEngine == null) { return; }
        // Teardown runs in the reverse order of Begin: member grouping first, then the undo group,
        // then the coalesce.
        SetChannelMemberGrouping(groupId, false);
        paintEngine.EndUndoGroup(false);
        paintEngine.EndUndoCoalesce();
    }

    /// <summary>
    /// Members whose paint manager is missing or not yet initialised are skipped rather than
    /// failing the whole drag.
    /// </summary>
    private void SetChannelMemberGrouping(int groupId, bool open)
    {
        List<ChannelMember> members = ChannelMembersOf(groupId);
        for (int i = 0; i < members.Count; i++)
        {
            XDPaint.PaintManager pm = channelLayers.ManagerFor(members[i].submesh, members[i].channel);
            if (pm == null || !pm.Initialized || pm.StatesController == null) { continue; }
            if (open) { pm.StatesController.EnableGrouping(false); }
            else { pm.StatesController.DisableGrouping(false); }
        }
    }

    public void RenameGroup(int groupId, string newName)
    {
        // An empty or null name is ignored, so a group row never ends up unnamed.
        if (string.IsNullOrEmpty(newName)) { return; }
        int albedoIdx = AlbedoIndexInGroup(groupId);
        if (albedoIdx >= 0 && layerManager != null)
        {
            layerManager.RenameLayer(albedoIdx, newName);
        }
        List<ChannelMember> members = ChannelMembersOf(groupId);
        for (int i = 0; i < members.Count; i++)
        {
            ChannelMember m = members[i];
            int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
            if (idx >= 0) { channelLayers.RenameLayer(m.submesh, m.channel, idx, newName); }
        }
    }

    /// <summary>
    /// Why deleting the whole group is refused, or "" when it may proceed. Checking every
    /// member up front makes the whole delete atomic.
    /// </summary>
    public string GroupDeleteRefusal(int groupId)
    {
        // The albedo check applies only when the group has a live albedo member; the channel
        // checks below apply to each live member in turn.
        if (AlbedoIndexInGroup(groupId) >= 0 && layerManager != null && !layerManager.CanRemoveLayer())
        {
            return "The last remaining layer cannot be deleted.";
        }
        List<ChannelMember> members = ChannelMembersOf(groupId);
        for (int i = 0; i < members.Count; i++)
        {
            ChannelMember m = members[i];
            int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
            if (idx >= 0 && !channelLayers.CanRemoveLayer(m.submesh, m.channel, idx))
            {
                return "The group's " + ChannelLayerManager.DisplayName(m.channel) +
                       " layer cannot be deleted (it is the channel's last, or a protected import).";
            }
        }
        return "";
    }

    /// <summary>
    /// The group is the delete unit: removing the representative removes every adhered member
    /// at once (albedo + each channel), not just the clicked one.
    /// </summary>
    public bool DeleteGroup(int groupId)
    {
        // Checking first means either every member is removed or none is; a partial delete would
        // leave a broken group behind.
        if (GroupDeleteRefusal(groupId).Length > 0) { return false; }
        // Wrapping every removal in one coalesce makes the whole group delete undo as a single
        // step.
        if (paintEngine != null) { paintEngine.BeginUndoCoalesce("groupDelete"); }
        List<ChannelMember> members = ChannelMembersOf(groupId);
        // Channel members are removed before the albedo row; AlbedoIndexInGroup is called again
        // afterwards rather than reused from earlier.
        for (int i = 0; i < members.Count; i++)
        {
            ChannelMember m = members[i];
            int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
            if (idx >= 0) { channelLayers.RemoveLayer(m.submesh, m.channel, idx); }
        }
        int albedoIdx = AlbedoIndexInGroup(groupId);
        if (albedoIdx >= 0 && layerManager != null)
        {
            layerManager.RemoveLayer(albedoIdx);
        }
        if (paintEngine != null) { paintEngine.EndUndoCoalesce(); }
        // Drops the now-dead handles from both membership tables so later lookups do not keep
        // scanning them.
        PruneDead();
        return true;
    }

    public void MoveGroupUp(int groupId) { MoveGroup(groupId, 1); }
    public void MoveGroupDown(int groupId) { MoveGroup(groupId, -1); }

    private void MoveGroup(int groupId, int direction)
    {
        if (paintEngine != null) { paintEngine.BeginUndoCoalesce("groupMove"); }
        int albedoIdx = AlbedoIndexInGroup(groupId);
        if (albedoIdx >= 0 && layerManager != null)
        {
            // Direction +1 means up and -1 means down. A member already at the end of its stack is
            // left to the manager's own MoveUp or MoveDown handling.
            if (direction > 0) { layerManager.MoveUp(albedoIdx); }
            else { layerManager.MoveDown(albedoIdx); }
        }
        List<ChannelMember> members = ChannelMembersOf(groupId);
        for (int i = 0; i < members.Count; i++)
        {
            ChannelMember m = members[i];
            int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
            if (idx < 0) { continue; }
            if (direction > 0) { channelLayers.MoveUp(m.submesh, m.channel, idx); }
            else { channelLayers.MoveDown(m.submesh, m.channel, idx); }
        }
        if (paintEngine != null) { paintEngine.EndUndoCoalesce(); }
    }

    /// <summary>
    /// Alpha-agreement probe: compares each channel member's coverage against the albedo
    /// member's at 8x8 and logs any group that has drifted out of step. Returns false when a
    /// group is out of step.
    /// </summary>
    public bool CheckGroupAlphaSync(int groupId)
    {
        if (layerManager == null || channelLayers == null || paintEngine == null) { return true; }
        List<ChannelMember> members = ChannelMembersOf(groupId);
        if (members.Count == 0) { return true; }
        bool inSync = true;
        int albedoIdx = AlbedoIndexInGroup(groupId);
        if (albedoIdx < 0) { return true; }
        for (int i = 0; i < members.Count; i++)
        {
            ChannelMember m = members[i];
            int idx = channelLayers.IndexOfLayer(m.submesh, m.channel, m.handle);
            // Each member is compared with the albedo row on the member's own submesh, since
            // colour coverage is read per submesh.
            if (idx < 0) { continue; }
            RenderTexture colorRT = layerManager.GetSubmeshLayerRenderTexture(m.submesh, albedoIdx);
            RenderTexture channelRT = channelLayers.GetLayerRenderTexture(m.submesh, m.channel, idx);
            if (colorRT == null || channelRT == null) { continue; }
            float maxDiff = MaxAlphaDifference(colorRT, channelRT);
            // Tolerance is 0.25 in the 0 to 1 alpha range; a lower threshold would flag ordinary
            // filtering differences after downsampling to 8x8.
            if (maxDiff > 0.25f)
            {
                inSync = false;
                Debug.LogError("[LayerGroups] group " + groupId + " alpha drift: the " +
                    ChannelLayerManager.DisplayName(m.channel) + " member on submesh " + m.submesh +
                    " disagrees with the color member's coverage (max diff " + maxDiff.ToString("0.00") +
                    " at 8x8). A group op has missed a member.");
            }
        }
        return inSync;
    }

    private static float MaxAlphaDifference(RenderTexture a, RenderTexture b)
    {
        Texture2D ta = ReadAlpha8x8(a);
        Texture2D tb = ReadAlpha8x8(b);
        float maxDiff = 0f;
        Color[] pa = ta.GetPixels();
        Color[] pb = tb.GetPixels();
        // Bounded by both arrays; both are 8x8, so at most 64 samples are compared.
        for (int i = 0; i < pa.Length && i < pb.Length; i++)
        {
            float d = Mathf.Abs(pa[i].a - pb[i].a);
            if (d > maxDiff) { maxDiff = d; }
        }
        // The readback textures are created for each call and destroyed here so repeated probes do
        // not pile up Texture2D objects.
        Object.Destroy(ta);
        Object.Destroy(tb);
        return maxDiff;
    }

    private static Texture2D ReadAlpha8x8(RenderTexture src)
    {
        RenderTexture small = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGB32);
        // Blit downsamples the full-size layer to 8x8, so each pixel is an average over a region
        // of the layer.
        Graphics.Blit(src, small);
        // Saves the active render target and restores it after ReadPixels, which reads from
        // whichever target is active.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = small;
        Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
        tex.Apply(false);
        RenderTexture.active = prev;
        // The temporary target goes back to the pool; the returned Texture2D belongs to the
        // caller.
        RenderTexture.ReleaseTemporary(small);
        return tex;
    }
}
