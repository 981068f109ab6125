using System.Collections.Generic;
using UnityEngine;
using JalnoNor.PBR;
using XDPaint;

/// <summary>
/// Channel COVERAGE for material strokes: a PBR material's sparse channels
/// carry the missing channels FLAT so one click fills the whole photoreal
/// result - metallic 0, AO 1, roughness 0.5, height 0.5, and for Normal the
/// flat tangent-space normal. Only channels the piece already has a channel
/// manager for are emitted. Colours run through WearToolPreset.ChannelWriteColor.
/// </summary>
public class MaterialMissingChannels : MonoBehaviour
{
    public PaintEngine paintEngine;
    /// <summary>
    /// Turning this off makes MissingChannels always return an empty list.
    /// </summary>
    public bool coverMissing = true;        // false: carry only what the
                                            // material brush itself carries

    [Range(0f, 1f)] public float roughness = 0.5f;
    [Range(0f, 1f)] public float ambientOcclusion = 1f;
    [Range(0f, 1f)] public float height = 0.5f;
    [Range(0f, 1f)] public float metallic;
    public bool compensateColorSpace = true;

    /// <summary>
    /// The cover channels not already carried that the piece has a channel
    /// manager for; empty when the coverage is off or there is no albedo paint
    /// manager.
    /// </summary>
    public List<PaintChannel> MissingChannels(PaintManager albedoPm,
                                              List<PaintChannel> carried,
                                              List<PaintChannel> into)
    {
        // The caller's list is reused and cleared; a null one gets a fresh list.
        if (into == null) into = new List<PaintChannel>();
        into.Clear();
        if (!coverMissing || paintEngine == null || albedoPm == null) return into;
        foreach (PaintChannel ch in PlainStrokeChannels.CoverChannels)
        {
            // Channels the material already carries are never added again, so each channel is
            // written once.
            if (carried != null && carried.Contains(ch)) continue;
            // Channels with no existing manager are skipped; none are created here.
            if (paintEngine.ChannelManagerFor(albedoPm, ch) == null) continue;
            into.Add(ch);
        }
        return into;
    }

    /// <summary>Screen-space tint for a missing channel's brush write.</summary>
    public Color ColorFor(PaintChannel ch)
    {
        if (ch == PaintChannel.Normal)
        {
            // Flat tangent-space normal.
            return WearToolPreset.ChannelWriteColor(0.5f, 0.5f, 1f,
                                                    compensateColorSpace);
        }
        // Any channel other than Normal, Metallic, AO or Height falls through to the roughness
        // value.
        float v = ch == PaintChannel.Metallic ? metallic
                : ch == PaintChannel.AO ? ambientOcclusion
                : ch == PaintChannel.Height ? height : roughness;
        return WearToolPreset.ChannelWriteColor(v, v, v, compensateColorSpace);
    }
}
