using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PBR
{
    // Per-channel targets for a wear stroke. A channel whose write flag is
    // off is left alone.
    public class WearToolPreset
    {
        public string name = "Wear";
        public string description = "";

        // Albedo target.
        public Color albedo = Color.gray;

        // Per-channel target values.
        public float metallic = 1f;
        public float rough = 0.25f;
        public float ao = 1f;
        public float height = 0.5f;

        // Which channels this preset writes.
        public bool writeAlbedo;
        public bool writeMetallic;
        public bool writeRough;
        public bool writeNormal;
        public bool writeAO;
        public bool writeHeight;

        public bool Writes(PaintChannel ch)
        {
            switch (ch)
            {
                case PaintChannel.Albedo: return writeAlbedo;
                case PaintChannel.Metallic: return writeMetallic;
                case PaintChannel.Rough: return writeRough;
                case PaintChannel.Normal: return writeNormal;
                case PaintChannel.AO: return writeAO;
                case PaintChannel.Height: return writeHeight;
                default: return false;
            }
        }

        public static WearToolPreset RevealMetal()
        {
            // Chipping through the painted layer to a smooth bare-metal finish
            // (metallic 1, rough low).
            return new WearToolPreset
            {
                name = "Reveal Metal",
                description = "Chip through the paint to bare metal.",
                writeAlbedo = false, writeMetallic = true, writeRough = true,
                albedo = new Color(0.56f, 0.57f, 0.58f, 1f),
                metallic = 1f, rough = 0.25f,
            };
        }

        // The non-albedo channels this preset writes, from the write flags.
        public List<PaintChannel> FanOutChannels(List<PaintChannel> into)
        {
            if (into == null) into = new List<PaintChannel>();
            into.Clear();
            if (writeNormal) into.Add(PaintChannel.Normal);
            if (writeMetallic) into.Add(PaintChannel.Metallic);
            if (writeRough) into.Add(PaintChannel.Rough);
            if (writeAO) into.Add(PaintChannel.AO);
            if (writeHeight) into.Add(PaintChannel.Height);
            return into;
        }

        // The scalar target of a channel, clamped to 0..1.
        public float ValueFor(PaintChannel ch)
        {
            switch (ch)
            {
                case PaintChannel.Metallic: return Mathf.Clamp01(metallic);
                case PaintChannel.Rough: return Mathf.Clamp01(rough);
                case PaintChannel.AO: return Mathf.Clamp01(ao);
                case PaintChannel.Height: return Mathf.Clamp01(height);
                default: return 0f; // Albedo/Normal have no float scalar - see ColorFor
            }
        }

        // The stroke color for a channel, always opaque.
        public Color ColorFor(PaintChannel ch, bool compensateColorSpace)
        {
            if (ch == PaintChannel.Albedo)
            {
                Color c = albedo;
                c.a = 1f;
                return c;
            }
            if (ch == PaintChannel.Normal)
            {
                // (0.5, 0.5, 1) is a neutral tangent-space normal.
                return ChannelWriteColor(0.5f, 0.5f, 1f, compensateColorSpace);
            }
            float v = ValueFor(ch);
            return ChannelWriteColor(v, v, v, compensateColorSpace);
        }

        // Clamps to an opaque color and, when asked, converts it to gamma
        // space.
        public static Color ChannelWriteColor(float r, float g, float b, bool compensateColorSpace)
        {
            // Values are clamped before the optional gamma step. With compensation on, 0.5 becomes
            // about 0.73.
            Color c = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
            if (!compensateColorSpace) return c;
            Color g2 = c.gamma;
            // Alpha is forced back to 1 after the gamma step.
            g2.a = 1f;
            return g2;
        }
    }
}
