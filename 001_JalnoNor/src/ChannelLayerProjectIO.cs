using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;
using XDPaint.Core.Layers;

// Persists and restores the non-colour channels' layer stacks (counterpart of ChannelSetProjectIO, which does
// the same for the colour channels). One PNG per layer plus one "Channel" metadata record per layer.
public class ChannelLayerProjectIO : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ChannelLayerManager channelLayers;
    public ChannelRestoreClaims restoreClaims;

    // Layer-group membership travels in the same Channel record as the per-layer data.
    public LayerGroups layerGroups;

    public int lastRestoredChannels;
    public int lastRestoredLayers;

    // Record every present stack as claimed. The claim is keyed by (submesh, channel).
    public void RegisterClaims(ProjectData data)
    {
        // Claims are rebuilt from scratch, so stacks from a previously opened project do not stay
        // claimed.
        if (restoreClaims == null) return;

        restoreClaims.Clear();
        if (data == null || data.channelLayers == null) return;

        foreach (var info in data.channelLayers)
        {
            PaintChannel ch;
            if (ChannelLayerManager.TryParseChannelToken(info.channel, out ch))
            {
                restoreClaims.Claim(info.submesh, ch);
            }
        }
    }

    // Restore every recorded non-colour stack. Returns how many channels were rebuilt.
    public int Restore(string dir, ProjectData data, List<string> baseNames, int submeshCount)
    {
        lastRestoredChannels = 0;
        lastRestoredLayers = 0;

        if (paintEngine == null || channelLayers == null) return 0;

        // A project with no channel stacks still clears any outstanding claims.
        if (data == null || data.channelLayers == null || data.channelLayers.Count == 0)
        {
            if (restoreClaims != null) restoreClaims.Clear();
            return 0;
        }

        // Group the records per (submesh, channel): one stack each.
        Dictionary<string, List<ProjectData.ChannelLayerInfo>> groups =
            new Dictionary<string, List<ProjectData.ChannelLayerInfo>>();
        foreach (var info in data.channelLayers)
        {
            // Records whose submesh is outside the current mesh are dropped.
            if (info.submesh < 0 || info.submesh >= submeshCount) continue;

            string key = info.submesh + "|" + info.channel;
            List<ProjectData.ChannelLayerInfo> list;
            if (!groups.TryGetValue(key, out list))
            {
                list = new List<ProjectData.ChannelLayerInfo>();
                groups[key] = list;
            }
            list.Add(info);
        }

        foreach (var kvp in groups)
        {
            var records = kvp.Value;
            // After sorting, layers apply bottom-up and the last record holds the deepest layer.
            records.Sort((a, b) => a.layer.CompareTo(b.layer));

            PaintChannel ch;
            if (!ChannelLayerManager.TryParseChannelToken(records[0].channel, out ch)) continue;
            if (ch == PaintChannel.None) continue;

            int submesh = records[0].submesh;
            // Without a base name for this submesh, the files are looked up under "submesh" plus
            // its index.
            string baseName = (baseNames != null && submesh < baseNames.Count) ? baseNames[submesh] : "submesh" + submesh;
            if (RestoreOneStack(dir, baseName, submesh, ch, records)) lastRestoredChannels++;
        }

        // Claims are cleared once restore finishes, whatever the outcome, so they only cover the
        // restore itself.
        if (restoreClaims != null) restoreClaims.Clear();

        if (lastRestoredChannels > 0)
        {
            Debug.Log("[ChannelLayerProjectIO] restored " + lastRestoredLayers + " layer(s) across " + lastRestoredChannels + " channel(s).");
        }
        return lastRestoredChannels;
    }

    /// <summary>
    /// Returns true once the bottom layer is in place, even if upper layer images are missing or
    /// unreadable.
    /// </summary>
    bool RestoreOneStack(string dir, string baseName, int submesh, PaintChannel ch, List<ProjectData.ChannelLayerInfo> records)
    {
        PaintManager paintManager = paintEngine.GetPaintManagerByIndex(submesh);
        if (paintManager == null || !paintManager.Initialized) return false;

        string channelToken = ChannelLayerManager.ChannelToken(ch);

        // The bottom layer is required; without it the channel is skipped.
        string bottomPath = ProjectPaths.ChannelLayerPngPathNamed(dir, baseName, channelToken, 0);
        if (!File.Exists(bottomPath))
        {
            Debug.LogWarning("[ChannelLayerProjectIO] project lists a " + channelToken + " stack for submesh " + submesh + " but its bottom layer image is missing - leaving the channel empty. Details: " + bottomPath);
            return false;
        }

        // Read the ground before building the stack.
        Texture2D bottom = ImageFileLoader.Load(bottomPath, false, false);
        if (bottom == null)
        {
            Debug.LogWarning("[ChannelLayerProjectIO] could not read the " + channelToken + " bottom layer for submesh " + submesh + " - leaving the channel empty. Details: " + ImageFileLoader.LastError);
            return false;
        }

        // The channel manager is created, or fetched, with the bottom image. A null result
        // abandons the stack before any layer is touched.
        if (paintEngine.EnsureChannelManager(paintManager, ch, bottom) == null)
        {
            return false;
        }

        channelLayers.SetLayerTexture(submesh, ch, 0, bottom);
        lastRestoredLayers++;

        // Grow the stack only as far as the deepest recorded layer.
        int wanted = records[records.Count - 1].layer + 1;
        channelLayers.EnsureStackDepth(submesh, ch, wanted);

        for (int k = 0; k < records.Count; k++)
        {
            ProjectData.ChannelLayerInfo info = records[k];

            // Layer 0 already came from the bottom image, so for it the loop applies only
            // metadata.
            if (info.layer > 0)
            {
                string filePath = ProjectPaths.ChannelLayerPngPathNamed(dir, baseName, channelToken, info.layer);
                // A missing or unreadable upper image is skipped, but that layer's name, opacity
                // and visibility are still applied.
                if (File.Exists(filePath))
                {
                    Texture2D tex = ImageFileLoader.Load(filePath, false, false);
                    if (tex != null)
                    {
                        if (channelLayers.SetLayerTexture(submesh, ch, info.layer, tex)) lastRestoredLayers++;
                        Destroy(tex);
                    }
                }
            }

            channelLayers.RenameLayer(submesh, ch, info.layer, info.name);
            channelLayers.SetLayerOpacity(submesh, ch, info.layer, info.opacity);
            SetVisible(submesh, ch, info.layer, info.visible);

            // Hand the layer back to its group, keyed by the member handle now that the stack exists.
            if (layerGroups != null && info.group >= 0)
            {
                layerGroups.RegisterChannelMember(submesh, ch,
                    channelLayers.GetLayerHandle(submesh, ch, info.layer), info.group);
                layerGroups.NoteLoadedGroupId(info.group);
            }
        }

        // The channel is recomposited once, after every layer is set.
        channelLayers.Recomposite(submesh, ch);
        return true;
    }

    void SetVisible(int submesh, PaintChannel ch, int layer, bool visible)
    {
        // The manager offers only a toggle, so visibility is flipped only when it differs from the
        // wanted state.
        if (channelLayers.IsLayerVisible(submesh, ch, layer) == visible) return;
        channelLayers.ToggleVisibility(submesh, ch, layer);
    }
}
