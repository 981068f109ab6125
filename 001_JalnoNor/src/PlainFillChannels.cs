using UnityEngine;
using XDPaint;
using JalnoNor.PBR;

/// <summary>
/// Lays a plain fill onto the PBR channels of the parts it covers, as well as onto albedo.
///
/// The channels written are those the stroke's write mask allows. When missing channels may not
/// be allocated, the choice is left to the stroke's own fan-out rules.
/// </summary>
public class PlainFillChannels : MonoBehaviour
{
    [Header("References")] public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PlainStrokeChannels plainStroke;
    public ChannelGroupTargeting channelTargeting;

    [Header("Behaviour")]
    /// <summary>
    /// True lets the fill allocate every channel the write mask allows, even on parts that never
    /// had one. False leaves the choice of channels to the plain stroke's fan-out rules.
    /// </summary>
    public bool allocateMissingChannels = true;

    /// <summary>
    /// Channels actually written in the last fan-out, for the caller's accounting.
    /// </summary>
    public int lastChannelWrites;

    private readonly System.Collections.Generic.List<PaintChannel> channelScratch =
        new System.Collections.Generic.List<PaintChannel>();

    #region Predicates

    public bool Applies()
    {
        if (paintEngine == null || layerManager == null || plainStroke == null) return false;
        if (plainStroke.colorOnly) return false;
        // With allocation on, a lit channel alone is enough, even on parts that have no channel
        // manager yet.
        if (allocateMissingChannels) return AnyChannelLit();

        // Fan out only when the stroke itself would.
        return plainStroke.WillFanOut();
    }

    /// <summary>
    /// True when at least one PBR channel is allowed by the write mask.
    /// </summary>
    public bool AnyChannelLit()
    {
        if (plainStroke == null) return false;
        ChannelWriteMask mask = plainStroke.writeMask;
        // No mask means nothing to filter with, so treat every channel as lit.
        if (mask == null) return true;

        for (int i = 0; i < PlainStrokeChannels.CoverChannels.Length; i++)
        {
            if (mask.IsWriting(PlainStrokeChannels.CoverChannels[i]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The channels a plain fill lays down on a part.
    /// </summary>
    /// <remarks>
    /// Only what the write mask allows; no mask means every channel.
    /// </remarks>
    public System.Collections.Generic.List<PaintChannel> FillChannels(PaintManager albedoPm,
        System.Collections.Generic.List<PaintChannel> into)
    {
        // When allocation is off, the delegated rules decide. The null-stroke check below is never
        // reached on this path, so plainStroke must be set.
        if (!allocateMissingChannels)
            return plainStroke.FanOutChannels(albedoPm, into);

        // The caller's list is reused and cleared. FanOut passes the shared channelScratch, so the
        // returned list is overwritten on the next part.
        if (into == null) into = new System.Collections.Generic.List<PaintChannel>();

        into.Clear();
        if (plainStroke == null) return into;

        // Color-only: the stroke is albedo-only.
        if (plainStroke.colorOnly) return into;

        // Sky surfaces never carry PBR coverage.
        if (SkySurfacePart.IsSkySurface(albedoPm)) return into;

        ChannelWriteMask mask = plainStroke.writeMask;
        for (int i = 0; i < PlainStrokeChannels.CoverChannels.Length; i++)
        {
            PaintChannel ch = PlainStrokeChannels.CoverChannels[i];
            if (mask != null && !mask.IsWriting(ch)) continue;
            into.Add(ch);
        }
        return into;
    }

    /// <summary>
    /// True when this fill applies and the write mask suppresses albedo.
    /// </summary>
    public bool AlbedoSuppressed()
    {
        if (!Applies()) return false;
        return plainStroke.writeMask != null && plainStroke.writeMask.AlbedoSuppressed();
    }

    #endregion

    /// <summary>
    /// Lays the plain fill onto every PBR channel chosen for each covered part.
    /// Returns the number of channel writes made.
    /// </summary>
    public int FanOut(Renderer rend, Mesh mesh, System.Collections.Generic.List<int>[] triIndicesPerSubmesh,
        bool seamFix)
    {
        // Reset first, so an early return still leaves lastChannelWrites at 0 rather than the
        // previous count.
        lastChannelWrites = 0;
        if (paintEngine == null || layerManager == null || plainStroke == null) return 0;
        if (plainStroke.colorOnly) return 0;
        if (rend == null || mesh == null || triIndicesPerSubmesh == null) return 0;

        for (int s = 0; s < triIndicesPerSubmesh.Length; s++)
        {
            var tris = triIndicesPerSubmesh[s];
            // Fewer than three indices cannot form a triangle, so such a part is skipped.
            if (tris == null || tris.Count < 3) continue;

            PaintManager albedoPm = layerManager.FindPaintManagerFor(rend, s);
            if (albedoPm == null) continue;

            // The returned list is channelScratch itself and stays valid only until the next
            // FillChannels call.
            var channels = FillChannels(albedoPm, channelScratch);
            if (channels.Count == 0) continue;

            for (int i = 0; i < channels.Count; i++)
            {
                PaintChannel ch = channels[i];

                // Allocates the channel's manager where it is missing.
                PaintManager chPm = paintEngine.EnsureChannelManager(albedoPm, ch);
                // Parts whose channel manager cannot be created are skipped without counting a
                // write.
                if (chPm == null) continue;

                // Make the channel the active target before the fill runs.
                if (channelTargeting != null) channelTargeting.TargetChannel(albedoPm, ch);
                // The channel's own preview colour.
                Color fillColor = plainStroke.ColorFor(ch);
                // Only fills that report success are counted, so the return value can be lower
                // than the number of channels tried.
                if (layerManager.FillComponentSolidOn(chPm, rend, mesh, tris, fillColor, seamFix))
                    lastChannelWrites++;
            }
        }

        return lastChannelWrites;
    }
}
